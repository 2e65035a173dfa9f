/*
 * Declares a boolean flag and a non-generic collection of discrete values.
 */
using System.Collections.Generic;

namespace TfsWIExplorer.Shared.CustomProperties
{
    public interface IDiscreteValuesProvider
    {
        bool GetAllowOnly();
        System.Collections.ICollection GetDiscreteValues();
    }
}
