namespace KKMWatcher
{
    /// <summary>
    /// Indexes for user32's GetSystemMetrics.
    /// </summary>
    public enum SystemMetric
    {
        SmRemotesession = 0x1000
    }
}
