/*
 * Classifies an item as single, block start, block end, inside a block, or none.
 */
using System.Runtime.InteropServices;

namespace Janus.MessageHandler
{
    [ComVisible(true)]
    public enum BlockTagsType
    {
        SINGLE,
        BLOCKSTART,
        BLOCKEND,
        INBLOCK,
        NONE    
    }
}
