/*
 * Commands a remote client may issue to the soundboard, plus the state snapshot sent back to
 * clients.
 */
#nullable enable

namespace Solnevex.Remote
{
    public interface IRemoteCommandHandler
    {
        void RemoteBeginRecording(int slotIndex);
        void RemoteEndRecording();
        void RemotePlaySlot(int slotIndex);
        void RemoteStopPlayback();
        bool RemoteDeleteSlot(int slotIndex);
        SoundboardState GetCurrentState();
    }
}
