// Stand-in for the AudioSwitcher.AudioApi.CoreAudio package (Windows' audio device, not served here).
// It only holds the volume that is set; nothing is played or changed on this machine.
namespace AudioSwitcher.AudioApi.CoreAudio
{
    public class CoreAudioController
    {
        public CoreAudioDevice DefaultPlaybackDevice { get; } = new CoreAudioDevice();
    }

    public class CoreAudioDevice
    {
        public double Volume { get; set; } = 50;
    }
}
