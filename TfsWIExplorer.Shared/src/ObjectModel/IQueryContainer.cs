/*
 * Declares a get-only list of Query objects that callers can still modify.
 */
using System.Collections.Generic;

namespace TfsWIExplorer.Shared.ObjectModel
{
    public interface IQueryContainer
    {
        List<Query> Queries { get; }
    }
}
