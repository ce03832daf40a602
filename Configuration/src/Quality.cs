/*
 * Quality presets, selectable video and audio qualities, and container formats. VideoQuality and
 * AudioQuality number their members from 0 for the highest resolution or bitrate, with values
 * rising as quality falls.
 */
namespace Configuration
{
    public enum Quality
    {
        Best,
        Normal,
        Custom,
        None
    }

    public enum VideoQuality
    {
        Q8K=0,
		Q4K = 1,
        Q1440 = 2,
        Q1080 = 3,
		Q720 = 4,
		Q480 = 5,
		Q360 = 6,
		Q240 = 7,
        Q144 = 8
    }

    public enum AudioQuality
    {
        Q320=0,
        Q256=1,
		Q192 = 2,
		Q128 = 3,
		Q96 = 4,
		Q48 = 5,
		Q36 = 6,
        Q24 = 7
    }

    public enum VideoFormat
    {
        FMp4,
        FFlv,
        FAvi,
        FWebm,
        F3gp,
        FWmv,        
        FMkv
    }

    public enum AudioFormat
    {
        FMp3,
        FWav,
        FAAC,
        FM4A
    }
}
