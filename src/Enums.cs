namespace MoonTiers
{
    /// <summary>How routing to a moon is paid for (general setting "Purchase Mode").</summary>
    public enum PurchaseMode { Vanilla, Permanent, Free }

    /// <summary>A moon's own Purchase Mode; Default follows the general setting.</summary>
    public enum MoonPurchaseMode { Default, Vanilla, Permanent }

    /// <summary>Auto Scaling, one anchor: how the scrap count grows.</summary>
    public enum CountScaling { LowHigh, FollowInteriorSize }

    /// <summary>Auto Scaling, one anchor: how the total scrap value grows.</summary>
    public enum TotalScaling { Curve, LowHigh }

    /// <summary>Auto Scaling, LowHigh: even steps per tier, or the value curve's.</summary>
    public enum CurveShape { Linear, Exponential }
}
