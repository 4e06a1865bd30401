using System.Reflection;
using Xunit.Sdk;

[assembly: LargeFileViewer.Tests.UiThreadContext]

namespace LargeFileViewer.Tests;

// Mono's WindowsFormsSynchronizationContext posts every callback (BackgroundWorker completions,
// awaits) to one static control, made on the thread that built the first control of the process.
// xunit may run a later test on another thread, whose DoEvents never runs those callbacks; so
// before each test that control is pointed at one made on the test's thread. The context a
// control left on the thread is dropped too, so an async test never waits on an unpumped queue.
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class UiThreadContextAttribute : BeforeAfterTestAttribute
{
    static readonly FieldInfo? Field = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
    [ThreadStatic] static Control? _control;

    public override void Before(MethodInfo methodUnderTest)
    {
        if (_control == null) { _control = new Control(); _control.CreateControl(); }
        Field?.SetValue(null, _control);
        SynchronizationContext.SetSynchronizationContext(null);
    }
}
