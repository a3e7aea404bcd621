/*
 * Data-store contract for DictKitemEntity: lookup by question, id or iid, plus counting, table
 * setup, writes and vacuum.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.File;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.ErDict;
public interface IDictKitemDs: IDisposable {
    int Count();
    IEnumerable<DictKitemEntity> FindAll();
    DictKitemEntity? FindOneByQuestion(string question);
    DictKitemEntity? FindOneById(string id);
    DictKitemEntity? FindByIid(long iid);
    void InitTable();
    DictKitemEntity CreateOrUpdate(DictKitemEntity entity);
    bool CreateOrUpdateAll(IEnumerable<DictKitemEntity> entities);
    void Vacuum();
}

/// <summary>
/// The factory returns a disposable store for each database file path.
/// </summary>
public interface IDictKitemDsFactory {
    IDictKitemDs CreateDs(string dbFilePath);
}
