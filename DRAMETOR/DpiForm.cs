using System.Runtime.CompilerServices;

namespace Drametor.Jp.Desktop;

/// <summary>A form whose DPI members also run under Mono's WinForms, which lacks
/// Control.DeviceDpi, Control.LogicalToDeviceUnits and Form.DpiChanged: there the
/// logical 96 DPI stands and no change is raised. On Windows they are the framework's.</summary>
public class DpiForm : Form
{
    public DpiForm()
    {
        try { ForwardDpiChanged(); }
        catch (Exception error) when (error is MissingMethodException or TypeLoadException) { }
    }

    public new event Action<object, DpiChange>? DpiChanged;

    public new int DeviceDpi
    {
        get
        {
            try { return FrameworkDeviceDpi(); }
            catch (MissingMethodException) { return 96; }
        }
    }

    public new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * DeviceDpi / 96d);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private int FrameworkDeviceDpi() => base.DeviceDpi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ForwardDpiChanged() => base.DpiChanged += (sender, e) => DpiChanged?.Invoke(sender, new DpiChange(e.DeviceDpiNew));
}

public sealed record DpiChange(int DeviceDpiNew);
