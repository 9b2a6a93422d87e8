using System.Diagnostics;
using System.Text;

namespace Quanenor.Guard.Tests;

public class TrayTests
{
    /// Mono prints an exception thrown in a handler and exits, so a window that stays up with a quiet output has started.
    [Fact]
    public void Tray_starts_under_mono_and_keeps_running()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "quanenor-windows-tray.exe");
        // xvfb-run gives mono a virtual display; -a picks a free server number.
        var start = new ProcessStartInfo("xvfb-run") { ArgumentList = { "-a", "mono", exe }, RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(start)!;
        var output = new StringBuilder();
        p.OutputDataReceived += (_, e) => output.AppendLine(e.Data);
        p.ErrorDataReceived += (_, e) => output.AppendLine(e.Data);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var exited = p.WaitForExit(6000);
        if (!exited) p.Kill(entireProcessTree: true);
        // After a kill, the untimed wait also lets the redirected output finish arriving before it
        // is read.
        p.WaitForExit();
        Assert.False(exited, output.ToString());
        Assert.DoesNotContain("Exception", output.ToString());
    }
}
