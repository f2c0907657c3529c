// Stands in for the Xbox 360-only Thread.SetProcessorAffinity, which .NET lacks: the operating system
// places threads here, so choosing hardware threads does nothing.
namespace System.Threading
{
    public static class ThreadAffinity
    {
        extension(Thread thread)
        {
            public void SetProcessorAffinity(params int[] hardwareThreads) { }
        }
    }
}
