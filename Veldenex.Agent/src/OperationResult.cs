/*
 * An operation's outcome: a success flag and a detail string.
 */
namespace Veldenex.Agent;

public sealed record OperationResult(bool Succeeded, string Detail);
