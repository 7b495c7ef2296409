/*
 * Wraps tool bodies in the same log, time and catch sequence, in a synchronous and an asynchronous
 * variant. Each variant logs the invocation with an optional parameter string, runs the delegate
 * under a stopwatch, and then logs either completion or the response's own error. Exceptions are
 * handled three ways: API call errors become a failure built from the exception, cancellation is
 * logged and rethrown, and anything else is logged at error level and replaced by a fixed message.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using CyneRex.AI.MCP.ZennoPoster.Abstractions.Exceptions;
using CyneRex.AI.MCP.ZennoPoster.DTOs;

namespace CyneRex.AI.MCP.ZennoPoster.Tools;

/// <summary>
/// Structured logging around every MCP tool call and a uniform failure envelope.
/// Translates <see cref="PublicApiCallException"/> (401/403/409/...) into a readable
/// failure body instead of an opaque 500 — the caller decides how to react to
/// structured permission/conflict errors, this server doesn't silently reinterpret them.
/// </summary>
internal static class McpToolInvoker
{
    /// <summary>
    /// Returned for unexpected exceptions in place of the exception text; the full exception is
    /// written only to the error log.
    /// </summary>
    private const string GenericFailureMessage =
        "Internal error calling ZennoPoster.PublicApi. See server logs for details.";

    public static McpToolResponse Invoke(
        ILogger logger,
        string toolName,
        Func<McpToolResponse> action,
        string? parameters = null)
    {
        // When parameters is null, the Params placeholder receives an empty string, so the line
        // reads "InstancesShow invoked"; with "instanceId=5" it reads "InstancesShow invoked with:
        // instanceId=5".
        logger.LogInformation("[McpTool] {ToolName} invoked{Params}",
            toolName, parameters is not null ? $" with: {parameters}" : string.Empty);

        var sw = Stopwatch.StartNew();
        try
        {
            var response = action();
            sw.Stop();

            // A body can return a failure without throwing, for example a local validation
            // failure; that case is logged as a warning with the response's error rather than as
            // completion.
            if (response.Success)
                logger.LogInformation("[McpTool] {ToolName} completed in {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
            else
                logger.LogWarning("[McpTool] {ToolName} returned failure in {ElapsedMs}ms: {Error}", toolName, sw.ElapsedMilliseconds, response.Error);

            return response;
        }
        catch (PublicApiCallException ex)
        {
            sw.Stop();
            logger.LogWarning(ex, "[McpTool] {ToolName} got {StatusCode} from PublicApi after {ElapsedMs}ms",
                toolName, (int)ex.StatusCode, sw.ElapsedMilliseconds);

            return McpToolResponse.Fail(ex);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            logger.LogInformation("[McpTool] {ToolName} cancelled after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
            // Cancellation is not converted into a failure body; it is rethrown so the MCP caller
            // sees the call as cancelled and not as an error result.
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            logger.LogError(ex, "[McpTool] {ToolName} FAILED after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
            return McpToolResponse.Fail(GenericFailureMessage);
        }
    }

    public static Task<McpToolResponse> InvokeAsync(
        ILogger logger,
        string toolName,
        Func<Task<McpToolResponse>> action,
        string? parameters = null) => InvokeAsyncCore(logger, toolName, action, parameters);

    private static async Task<McpToolResponse> InvokeAsyncCore(
        ILogger logger,
        string toolName,
        Func<Task<McpToolResponse>> action,
        string? parameters)
    {
        logger.LogInformation("[McpTool] {ToolName} invoked{Params}",
            toolName, parameters is not null ? $" with: {parameters}" : string.Empty);

        var sw = Stopwatch.StartNew();
        try
        {
            // ConfigureAwait(false) means the rest of the method, including the logging and the
            // catch blocks, does not resume on the captured context.
            var response = await action().ConfigureAwait(false);
            sw.Stop();

            if (response.Success)
                logger.LogInformation("[McpTool] {ToolName} completed in {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
            else
                logger.LogWarning("[McpTool] {ToolName} returned failure in {ElapsedMs}ms: {Error}", toolName, sw.ElapsedMilliseconds, response.Error);

            return response;
        }
        catch (PublicApiCallException ex)
        {
            sw.Stop();
            logger.LogWarning(ex, "[McpTool] {ToolName} got {StatusCode} from PublicApi after {ElapsedMs}ms",
                toolName, (int)ex.StatusCode, sw.ElapsedMilliseconds);

            return McpToolResponse.Fail(ex);
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            logger.LogInformation("[McpTool] {ToolName} cancelled after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
            throw;
        }
        catch (Exception ex)
        {
            sw.Stop();
            logger.LogError(ex, "[McpTool] {ToolName} FAILED after {ElapsedMs}ms", toolName, sw.ElapsedMilliseconds);
            return McpToolResponse.Fail(GenericFailureMessage);
        }
    }
}
