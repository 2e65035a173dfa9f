/*
 * Declares one method through which an object hands out its CustomPropertyContainer.
 */
namespace TfsWIExplorer.Shared.CustomProperties
{
    public interface ICustomPropertiesProvider
    {
        CustomPropertyContainer GetCustomPropertyContainer();
    }
}
