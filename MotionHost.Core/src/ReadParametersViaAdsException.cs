namespace MotionHost.Core;

/// <summary>
/// Exception triggered during ADS parameter polling or operations.
/// </summary>
public class ReadParametersViaAdsException : System.ApplicationException
{
    /// <summary>
    /// Standard constructor set, so the exception can be built with no message, a message, or a
    /// message and a cause.
    /// </summary>
    public ReadParametersViaAdsException()
    {
    }

    public ReadParametersViaAdsException(string message) : base(message)
    {
    }

    public ReadParametersViaAdsException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
