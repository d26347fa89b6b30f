/*
 * Declares a disposable licence store, which is queried synchronously with query options and
 * changed through asynchronous add, update and delete calls.
 */
using Sellevan.Core.Data;
using Sellevan.Licencing.Common;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sellevan.LicencingServer.Client {
    public interface ILicenceClientDb : IDisposable {
        IEnumerable<Licence> Query(QueryOptions queryOptions);

        Task AddAsync(Licence licence);
        Task UpdateAsync(Licence licence);
        Task DeleteAsync(Licence licence);
    }
}
