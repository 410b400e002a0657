/// <summary>
/// Gives an item's start and end as DTime values.
/// </summary>
public interface IDateItem
{
	DTime StartDate { get; }
	DTime EndDate { get; }
}
