/*
 * Declares a disposable data-access contract for IflEntity records, covering counting, lookup by
 * iid, iflLw or refLw, table setup, single and batch upserts, and vacuuming.
 */
namespace IxvoNo.Cli.ErDict;

using System;
using System.Collections.Generic;

/// <summary>
/// TIflDs 资源访问层接口
/// </summary>
public interface IIflDs : IDisposable
{
    int Count();
    IEnumerable<IflEntity> FindAll();
    /// <summary>
    /// Unlike FindByIflLw, this yields at most one entity, or null when nothing matches.
    /// </summary>
    IflEntity? FindOneByIflLw(string iflLw);
    IEnumerable<IflEntity> FindByRefLw(string refLw);
    IEnumerable<IflEntity> FindByIflLw(string iflLw);
    IflEntity? FindByIid(long iid);
    void InitTable();
    IflEntity CreateOrUpdate(IflEntity entity);
    bool CreateOrUpdateAll(IEnumerable<IflEntity> entities);
    void Vacuum();
}
