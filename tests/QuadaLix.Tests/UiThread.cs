namespace QuadaLix.Tests;

/// <summary>
/// The one thread that makes and drives every form and control of the tests, as the program has one UI thread:
/// Mono's WinForms marshals every WindowsFormsSynchronizationContext through the thread that first made one,
/// so awaits in a form made on any other thread would never come back.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<SynchronizationContext> Context = new(Start);
    private static readonly List<Exception> Failures = [];

    /// <summary>Runs <paramref name="body"/> on the UI thread and waits for it; an exception there, or one its forms raise, fails the test.</summary>
    internal static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // The body and everything it awaits run on the UI thread's context.
        Context.Value.Post(async _ =>
        {
            // Cleared on each run so that a form error left from an earlier test cannot fail this
            // one.
            Failures.Clear();
            try
            {
                await body();
                // Checked after the body so that an exception a form raised while the body ran
                // fails this test.
                if (Failures.Count > 0)
                    throw new AggregateException(Failures);
                done.SetResult(true);
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        }, null);
        // A hung body fails the test after two minutes instead of blocking the whole run.
        Assert.True(done.Task.Wait(TimeSpan.FromMinutes(2)), "The UI work did not finish within two minutes.");
        done.Task.GetAwaiter().GetResult();
    }

    internal static void Run(Action body) => Run(() =>
    {
        body();
        return Task.CompletedTask;
    });

    internal static T Run<T>(Func<T> body)
    {
        T result = default!;
        Run(() => { result = body(); });
        return result;
    }

    private static SynchronizationContext Start()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            // The context is set before Application.Run so that work posted through it is pumped
            // by this thread's message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.ThreadException += (_, e) => Failures.Add(e.Exception);
            // The context is published only after the handler is hooked, so no form error is
            // missed.
            ready.SetResult(SynchronizationContext.Current!);
            Application.Run();
        })
        { IsBackground = true, Name = "Tests UI" };
        // The WinForms clipboard and controls need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks only the first caller. Lazy makes the thread once and shares it across all tests.
        return ready.Task.Result;
    }
}
