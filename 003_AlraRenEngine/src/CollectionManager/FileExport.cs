/*
 * Immutable pair of a file name and its raw bytes; record equality compares the array by
 * reference.
 */
namespace AlraRen.Engine.CollectionManager;

public sealed record FileExport(string FileName, byte[] Bytes);
