/*
 * Keeps a static registry of entities keyed by their id and updates each registered entity on
 * every call to Update. Init must run before any other method, because it creates the dictionary.
 */
namespace Framework.Logic
{

	public static class CWorld
	{
		private static CDictionary<int, CEntity> mEntities;

		public static void Init()
		{
			mEntities = new CDictionary<int, CEntity>();
		}

		public static void AddEntity( CEntity entity )
		{
			// Null entities are ignored; the entity's own GetId value becomes its key.
			if ( entity != null ) {
				mEntities.Add( entity.GetId(), entity );
			}
		}

		public static void RemoveEntity( int id )
		{
			mEntities.Remove( id );
		}

		public static void RemoveAllEntities()
		{
			mEntities.Clear();
		}

		public static CEntity GetEntity( int id )
		{
			CEntity entity;
			// An id that is not registered yields null instead of an error.
			if ( !mEntities.Get( id, out entity ) ) {
				return null;
			}
			return entity;
		}

		public static void Update( TTime elapsed )
		{
			CEntity entity = null;
			mEntities.BeginEnumeration();
			while( mEntities.Enumerate( ref entity ) ) {
				entity.Update( elapsed );
			}
		}

	}

}
