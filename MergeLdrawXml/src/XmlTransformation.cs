/*
 * Declares an empty class in this namespace; it has no members.
 */
namespace MergeLdrawXml
{
    class XmlTransformation
    {
    }
}
