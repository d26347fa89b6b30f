/*
 * Async CRUD contract keyed by integer Id, with synchronous BeginTransaction, Commit and Revert; T
 * must derive from EntityBase and have a parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sellevan.Core.Data.Entities;

namespace Sellevan.Core.Data
{
    public interface IRepository<T> : IDisposable
        where T : EntityBase, new()
    {
        Task<int> AddAsync(T entity);
        Task<T> GetAsync(int id);
        Task<IEnumerable<T>> GetAllAsync();
        Task UpdateAsync(T entity);
        Task DeleteAsync(int id);
        Task DeleteAllAsync();
        void Commit();
        void Revert();
        void BeginTransaction();
    }
}
