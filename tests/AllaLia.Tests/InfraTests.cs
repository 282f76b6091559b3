using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using QuabeNix.Service;
using QuabeNix.Threading;
using Xunit;

namespace QuabeNix.AllaLia.Tests;

[CollectionDefinition(nameof(InfraTests), DisableParallelization = true)]
public class InfraTestsCollection
{
}

[Collection(nameof(InfraTests))]
public class InfraTests
{
    [Fact]
    public void ErrorSurvivesEncodingAndEmptyTextIsEmpty()
    {
        Exception caught;
        try
        {
            var inner = new InvalidOperationException("inner\r\nline");
            inner.Data["Key"] = 7;
            // The exception is actually thrown so that it gets a stack trace. The ToString check
            // below needs this test's name in it.
            throw new AggregateException("outer", inner, new TimeoutException("second"));
        }
        catch (Exception ex)
        {
            caught = ex;
        }

        var encoded = Error.Create(caught).EncodeAsString();
        var decoded = Error.Create(encoded);

        Assert.True(decoded.IsNotEmpty);
        Assert.Equal(caught.Message, decoded.Message);
        // Encoding the decoded error must give the same text, so the round trip is stable.
        Assert.Equal(encoded, decoded.EncodeAsString());
        Assert.Equal(2, decoded.Inner.Count);
        Assert.Equal("inner\r\nline", decoded.Inner[0].Message);
        // Data values come back as strings: 7 becomes "7".
        Assert.Equal(new KeyValuePair<string, string>("Key", "7"), Assert.Single(decoded.Inner[0].Data));
        Assert.Contains(nameof(ErrorSurvivesEncodingAndEmptyTextIsEmpty), decoded.ToString());
        Assert.True(Error.Create("").IsEmpty);
        Assert.True(Error.Create((string)null).IsEmpty);
    }

    [Fact]
    public void DelayedTriggerCoalescesStartsAndRunsOnceMoreAfterAStartDuringARun()
    {
        var runs = 0;
        using var running = new SemaphoreSlim(0);
        using var release = new ManualResetEventSlim();
        // The action blocks on release, so Starts made while it waits fall into a running pass.
        var trigger = new DelayedTrigger(() =>
        {
            Interlocked.Increment(ref runs);
            running.Release();
            release.Wait();
        }, TimeSpan.FromMilliseconds(50));

        // Three starts within the 50 ms delay coalesce into one run.
        trigger.Start();
        trigger.Start();
        trigger.Start();
        Assert.True(running.Wait(5000));
        // Starts made during a run must give exactly one more run after it. That makes two in
        // total, not three.
        trigger.Start();
        trigger.Start();
        release.Set();
        Assert.True(running.Wait(5000));
        // This waits to catch any third run before counting.
        Thread.Sleep(300);

        Assert.Equal(2, runs);
    }

    [Fact]
    public void ServiceThreadRunsWhenAskedThenEveryIntervalAndStopsAfterItsRun()
    {
        // Factories is private and static. Its contents are swapped for this test and restored in
        // finally so that no other thread is started.
        var factories = (List<Func<ServiceThread>>)typeof(ServiceThread)
            .GetField("Factories", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var thread = new TestThread();
        Func<ServiceThread>[] saved;
        lock (factories)
        {
            saved = factories.ToArray();
            factories.Clear();
            factories.Add(() => thread);
        }

        try
        {
            ServiceThread.Start();
            ServiceThread.Start();
            Assert.Contains(thread, ServiceThread.AllThreads);
            // Infinite interval: only the request of the constructor runs.
            Assert.True(thread.Ran.Wait(5000));
            // With an infinite interval, no second run may follow within 300 ms.
            Assert.False(thread.Ran.Wait(300));

            // A shorter interval set while the thread waits must take effect without another
            // request.
            thread.Interval = TimeSpan.FromMilliseconds(100);
            Assert.True(thread.Ran.Wait(5000));
            Assert.True(thread.Ran.Wait(5000));

            // The next run blocks until stopping is signalled and then sleeps 200 ms. StopAllAsync
            // must wait for that run to end, which RunFinished shows.
            thread.Block = true;
            Assert.True(thread.Ran.Wait(5000));
            Assert.True(ServiceThread.StopAllAsync().Wait(5000));
            Assert.True(thread.RunFinished);
            Assert.False(thread.Ran.Wait(300));
        }
        finally
        {
            lock (factories)
            {
                factories.Clear();
                factories.AddRange(saved);
            }
        }
    }

    private sealed class TestThread : ServiceThread
    {
        public readonly SemaphoreSlim Ran = new(0);

        public volatile bool Block;

        public volatile bool RunFinished;

        public TestThread() : base(Timeout.InfiniteTimeSpan)
        {
            // This queues the first run, the only one an infinite interval gives.
            RunImmediately();
        }

        protected override void Execute()
        {
            // Block is read once, so setting it during a run affects only the next run.
            var block = Block;
            // RunFinished is false for the whole run and true only at its end.
            RunFinished = false;
            Ran.Release();
            if (block)
            {
                StoppingToken.WaitHandle.WaitOne();
                Thread.Sleep(200);
            }

            RunFinished = true;
        }
    }
}
