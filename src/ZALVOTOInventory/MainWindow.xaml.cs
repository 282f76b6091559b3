namespace QuabeNix.ZALVOTOInventory;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Only builds the XAML-defined window and adds no behaviour.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }
}
