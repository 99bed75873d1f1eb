/*
 * Names a BGM or SE playback operation, with None as the zero default.
 */
namespace NovelGame.InfrastructureSystem
{
    /// <summary>
    /// 音声再生の操作種別
    /// </summary>
    public enum AudioPlaybackAction
    {
        None,
        PlayBgm,
        StopBgm,
        PauseBgm,
        ResumeBgm,
        PlaySe,
        StopSe
    }
}
