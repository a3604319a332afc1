/*
 * Declares an empty public class with no members or behavior.
 */
namespace BGAPI2
{
    public class Bgapi2Object
    {
    }
}
