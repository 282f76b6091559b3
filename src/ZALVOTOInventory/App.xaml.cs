/*
 * Declares the WPF application class, which adds no members of its own.
 */
namespace QuabeNix.ZALVOTOInventory;

public class App : System.Windows.Application
{
}
