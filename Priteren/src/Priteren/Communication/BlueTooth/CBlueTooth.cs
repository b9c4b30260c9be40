/*
 * Declares an empty class with only a do-nothing constructor.
 */
namespace Priteren.Communication.BlueTooth
{
    class CBlueTooth
    {
        public CBlueTooth() 
        {
        }
    }
}
