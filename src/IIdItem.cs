/// <summary>
/// Exposes an unsigned integer Id, readable only.
/// </summary>
public interface IIdItem
{
	uint Id { get; }
}
