using Framework.Core.Parse;
using Microsoft.Xna.Framework;
using Framework.Input;
using Framework.Gfx;
using Framework.Core;
using Framework.Core.Resource;

namespace Framework.Logic
{
    public class CModelProperty : CProperty 
    {
        /// <summary>
        /// The model name is accepted but not kept.
        /// </summary>
        public CModelProperty ( int id, string modelName ) : base( id )
        {

        }
    }
}
