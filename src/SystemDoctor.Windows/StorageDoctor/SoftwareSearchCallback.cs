/*
 * Defines a COM-visible callback interface with a fixed GUID, plus an implementation that runs a
 * supplied Action whenever it is invoked.
 */
using System.Runtime.InteropServices;

namespace SystemDoctor.Windows.StorageDoctor;

[ComVisible(true)]
[Guid("88AEE058-D4B0-4725-A2F1-814A67AE964C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ISearchCompletedCallback
{
    void Invoke([MarshalAs(UnmanagedType.Interface)] object searchJob, [MarshalAs(UnmanagedType.Interface)] object callbackArgs);
}

[ComVisible(true)]
public sealed class SoftwareSearchCallback(Action completed) : ISearchCompletedCallback
{
    /// <summary>
    /// Both COM arguments are ignored, and the Action runs synchronously inside Invoke.
    /// </summary>
    public void Invoke(object searchJob, object callbackArgs) => completed();
}
