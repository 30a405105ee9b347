using System.Collections.Generic;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools.PersistentWebCall
{
    /// <summary>The store that keeps failed web calls across restarts; handed in by the library's caller.</summary>
    public interface IBrinefenRegistryServiceBase
    {
        Result<IEnumerable<WebCall>> GetPersistedWebCalls();

        void PersistWebCall(WebCall webCall);

        void RemoveWebCall(WebCall webCall);
    }
}
