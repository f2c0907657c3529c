/*
 * Declares a property whose constructor forwards only the id to CProperty.
 */
using Microsoft.Xna.Framework;
using Framework.Input;
using Framework.Gfx;

namespace Framework.Logic
{
    public class CModelProperty : CProperty 
    {
        public CModelProperty ( int id, string modelName ) : base( id )
        {

        }
    }
}
