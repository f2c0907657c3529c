/*
 * CProperty subclass whose constructor only forwards the integer id to the base.
 */
namespace Framework.Logic
{
	public class CSpriteProperty : CProperty
	{
		public CSpriteProperty(int id, string textureName, string maskName)
			: base(id)
		{
		}
	}
}
