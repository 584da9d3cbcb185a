/*
 * Keeps a smoothed round-trip time and its variance from millisecond samples and turns them into a
 * retransmission timeout; until the first sample the timeout is InitialRto.
 */
namespace ASE.Netplay;

/// <summary>
/// Classic smoothed round-trip time estimator (Jacobson's algorithm).
/// Drives the retransmission timeout.
/// </summary>
internal sealed class RttEstimator
{
    public const long InitialRto = 300;   // before the first sample, be cautious
    public const long MinRto = 50;
    public const long MaxRto = 2000;

    public double Latest { get; private set; }
    public bool HasSample => _srtt >= 0;
    public double Srtt => Math.Max(_srtt, 0);

    /// <summary>
    /// A value of -1 means no sample yet, and Srtt reports it as 0.
    /// </summary>
    private double _srtt = -1;
    private double _rttVar;

    public void Sample(double ms)
    {
        if (ms < 0)
            return;

        Latest = ms;
        if (_srtt < 0)
        {
            _srtt = ms;
            _rttVar = ms / 2.0;
        }
        else
        {
            _rttVar = 0.75 * _rttVar + 0.25 * Math.Abs(_srtt - ms);
            _srtt = 0.875 * _srtt + 0.125 * ms;
        }
    }

    public long Rto
    {
        get
        {
            if (_srtt < 0)
                return InitialRto;
            // For example, srtt 100 and variance 10 give 140, while a first 10 ms sample gives 10
            // + 4 × 5 = 30, raised to MinRto.
            return Math.Clamp((long)Math.Ceiling(_srtt + 4 * _rttVar), MinRto, MaxRto);
        }
    }
}
