/*
 * Immutable switches for the enhancement phase, each set only while the object is built, through
 * an init accessor backed by a private readonly field. Flags default to false and MagicNumber to
 * null unless set; AutoHedge builds an instance with all seven flags enabled.
 */
namespace AlraRen.Engine.EaEnhancement;

// Options contractuales de la fase EA.
public sealed record EnhancementOptions
{
	private readonly bool _addHeader;
	private readonly bool _fixAggregate;
	private readonly bool _fixManageOrder;
	private readonly bool _fixFloat;
	private readonly bool _fixTicketType;
	private readonly bool _fixAddReduce;
	private readonly bool _fixDetectClosing;
	/// <summary>
	/// Nullable. AutoHedge stores null here when called without an argument, so a value exists only
	/// when the caller passes one.
	/// </summary>
	private readonly int? _magicNumber;

	public bool AddHeader
	{
		get => _addHeader;
		init => _addHeader = value;
	}

	public bool FixAggregate
	{
		get => _fixAggregate;
		init => _fixAggregate = value;
	}

	public bool FixManageOrder
	{
		get => _fixManageOrder;
		init => _fixManageOrder = value;
	}

	public bool FixFloat
	{
		get => _fixFloat;
		init => _fixFloat = value;
	}

	public bool FixTicketType
	{
		get => _fixTicketType;
		init => _fixTicketType = value;
	}

	public bool FixAddReduce
	{
		get => _fixAddReduce;
		init => _fixAddReduce = value;
	}

	public bool FixDetectClosing
	{
		get => _fixDetectClosing;
		init => _fixDetectClosing = value;
	}

	public int? MagicNumber
	{
		get => _magicNumber;
		init => _magicNumber = value;
	}

	/// <summary>
	/// Example: AutoHedge(1234) gives every flag true and MagicNumber 1234. Because this is a
	/// record with init accessors, a with-expression can still turn single flags off afterwards.
	/// </summary>
	public static EnhancementOptions AutoHedge(int? magicNumber = null) => new EnhancementOptions
	{
		AddHeader = true,
		FixAggregate = true,
		FixManageOrder = true,
		FixFloat = true,
		FixTicketType = true,
		FixAddReduce = true,
		FixDetectClosing = true,
		MagicNumber = magicNumber
	};
}
