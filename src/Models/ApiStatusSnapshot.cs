/*
 * Immutable snapshot of API, database and storage health flags plus the user name.
 */
namespace Core.Desktop.Models;

public sealed record ApiStatusSnapshot(bool ApiOk, bool DbOk, bool StorageOk, string UserName);
