/*
 * Declares an empty internal class with no members in this namespace.
 */
namespace QuadeLia.InsepectClient.extr
{
    class Common
    {

    }

}
