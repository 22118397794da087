// Stand-in: screen video to a file is completed by the issue for the Recorder tab. Until then a
// start reports no file, which the overlay form shows as its capture error.
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace tabletka.Modules.Backdrop;

public sealed class BackdropRecorder
{
    public bool IsRecording => false;
    public TimeSpan Elapsed => TimeSpan.Zero;
    public float AudioPeakLevel => 0f;
    public string? LastError => null;

    public Task<string> StartAsync(BackdropConfig cfg, BackdropRenderer renderer, Rectangle capture,
                                   int outWidth, int outHeight, Rectangle innerRect)
        => Task.FromResult(string.Empty);

    public Task<string> StopAsync() => Task.FromResult(string.Empty);

    public void UpdateCaptureLocation(int screenX, int screenY) { }
}
