/*
 * Runs agent commands; recovering a pending operation defaults to an interrupted failure.
 */
namespace Veldenex.Agent;

public interface IManagedOperations
{
    Task<OperationResult> Execute(Command command, CancellationToken token);
    OperationResult Recover(PendingOperation operation) => new(false, "windows_operation_interrupted");
}
