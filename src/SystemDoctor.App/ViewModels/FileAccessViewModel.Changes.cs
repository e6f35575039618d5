namespace SystemDoctor.App.ViewModels;

public sealed partial class FileAccessViewModel
{
    /// <summary>
    /// Requires a supported diagnosis, so commands that test CanChange first can read Diagnosis
    /// without a null check.
    /// </summary>
    private bool CanChange=>IsIdle&&service!=null&&Diagnosis is {Supported:true}&&string.IsNullOrEmpty(service.ReadinessNotice);
}
