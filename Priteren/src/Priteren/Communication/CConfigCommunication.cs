namespace Priteren.Communication
{
    /// <summary>
    /// Settings every transport has: the read and write timeouts in milliseconds, 1000 until a
    /// transport's own configuration sets others.
    /// </summary>
    public class CConfigCommunication
    {
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
    }
}
