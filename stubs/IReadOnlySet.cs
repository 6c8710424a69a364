// Stand-in for System.Collections.Generic.IReadOnlySet<T>, which net48 lacks, with the HashSet that serves it.
namespace System.Collections.Generic;

public interface IReadOnlySet<T> : IReadOnlyCollection<T>
{
    bool Contains(T item);
}

internal sealed class ReadOnlyHashSet<T>(IEnumerable<T> items) : HashSet<T>(items), IReadOnlySet<T>;
