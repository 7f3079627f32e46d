namespace RC600_Editor.RCDrummer.Classes;

/// <summary>
/// Receives the play position from MidiHelper: ticks from the start of the stream, or -1 when a
/// loop pass begins.
/// </summary>
public interface IPlayHeadReceiver
{
    void OnPlayHeadUpdate(long ticks);
}
