/*
 * Declares a single untyped PropertyValue that implementers let callers read and write.
 */
namespace TfsWIExplorer.Shared.CustomProperties
{
    public interface ICustomPropertyItemProxy
    {
        object PropertyValue { get; set; }
    }
}
