/*
 * Declares a disposable data store for example entities, looked up by text or iid and written one
 * at a time or in bulk, with a factory that opens one store per database file path.
 */
using System;
using System.Collections.Generic;
using IxvoNo.Internal.Sqlite;

namespace IxvoNo.Cli.Bing;
public interface IBingExsDs : IDisposable
{
    int Count();
    IEnumerable<BingExsEntity> FindAll();
    BingExsEntity? FindOneByText(string text);
    BingExsEntity? FindByIid(long iid);
    void InitTable();
    BingExsEntity CreateOrUpdate(BingExsEntity entity);
    bool CreateOrUpdateAll(IEnumerable<BingExsEntity> entities);
    void Vacuum();
}
public interface IBingExsDsFactory
{
    IBingExsDs CreateDs(string dbFilePath);
}
