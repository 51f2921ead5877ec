/*
 * Groups the alert and event arrays with the monitor configuration in one record.
 */
namespace Drametor.Jp.Desktop;

public sealed record PanelSnapshot(
    ServerAlert[] Alerts,
    ServerEvent[] Events,
    MonitorConfiguration Settings);
