/*
 * Immutable result pairing a Restored flag with a read-only list of strategy JSON objects.
 */
using System.Text.Json.Nodes;

namespace AlraRen.Engine.CollectionManager;

public sealed record PipelineUndoResult(
    bool Restored,
    IReadOnlyList<JsonObject> Strategies);
