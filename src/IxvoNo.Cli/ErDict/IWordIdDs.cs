/*
 * Declares a disposable data-access contract for WordIdEntity records, covering counting, lookup
 * by lw or iid, table setup, upserts and vacuuming.
 */
namespace IxvoNo.Cli.ErDict;

using System;
using System.Collections.Generic;

/// <summary>
/// TWordIdDs 资源访问层接口
/// </summary>
public interface IWordIdDs : IDisposable
{
    int Count();
    IEnumerable<WordIdEntity> FindAll();
    WordIdEntity? FindOneByLw(string lw);
    WordIdEntity? FindByIid(long iid);
    void InitTable();
    WordIdEntity CreateOrUpdate(WordIdEntity entity);
    /// <summary>
    /// Reports the batch outcome only as a bool, not the stored entities.
    /// </summary>
    bool CreateOrUpdateAll(IEnumerable<WordIdEntity> entities);
    void Vacuum();
}
