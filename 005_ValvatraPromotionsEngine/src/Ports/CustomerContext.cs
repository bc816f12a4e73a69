namespace Valvatra.Promotions.Engine.Ports;

/// <summary>Segment match for eligibility evaluation. Server adapter projects from CustomerSegment + PromotionCustomerSegment.</summary>
public record CustomerSegmentMatch(int CustomerSegmentId, string Code, string Name);

/// <summary>Date-trigger context for EVENT_CUSTOM promotions (BirthDay, LoyaltyAnniversary).</summary>
public record CustomerDates(DateOnly? BirthDate, DateOnly? LoyaltyEnrollDate);
