namespace LiveStreamingServerNet.Rtmp.Internal
{
    /// <summary>
    /// What an RTMP event handler answers: whether it consumed its event successfully,
    /// so that the client's session goes on, or not, so that the session ends.
    /// </summary>
    internal readonly record struct RtmpEventConsumingResult(bool Succeeded);
}
