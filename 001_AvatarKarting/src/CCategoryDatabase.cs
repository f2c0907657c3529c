/*
 * Loads category records from an XML file: Read asks the base reader to visit every "Category"
 * node, OnReadNode turns each into a record keyed by its Key attribute, and lookups later return a
 * record or a copy of its car list.
 */
using Framework;

public class CCategoryDatabase : CXmlFile
{
	private CDictionary<string, TRecord> mDB;

	public CCategoryDatabase( string fileName ) : base( fileName )
	{
		mDB = new CDictionary<string, TRecord>();
	}

	public void Read()
	{
		base.Read( "Category" );
	}

	protected override void OnReadNode()
	{
		TRecord record = new TRecord();

		string key = base.GetStringAttrib( "Key" );
		record.mName = base.GetStringAttrib( "Name" );

        // The car list is chosen per platform, so the same category key can offer different cars
        // on Xbox (CarsXbox) and elsewhere (CarsPC).
        if (CPlatform.IsXbox())
        {
            record.mCars = base.GetStringListAttrib("CarsXbox");
        }
        else
        {
            record.mCars = base.GetStringListAttrib("CarsPC");
        }

		mDB.Add( key, record );
	}

	public TRecord GetRecord( string key )
	{
		TRecord record;
		mDB.Get( key, out record );
		return record;
	}

	public CArray<string> GetAvailableCars( string categoryKey )
	{
		// A fresh array is filled, so callers adding to the result leave the stored record's car
		// list untouched.
		CArray<string> availables = new CArray<string>();

		TRecord record = GetRecord( categoryKey );
		availables.AddMultiple( record.mCars );
		
		return availables;
	}

	public struct TRecord
	{
		public string mName;
		public string[] mCars;
	}
};
