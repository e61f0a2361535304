/*
 * Declares the handler delegate for commands and the completion interface through which a handler
 * reports progress and final status.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Data;

namespace OopDriver
{
    public delegate void CommandHandler(IOperationCompletion cex);

    public interface IOperationCompletion
    {
        void SignalComplete(CmdStatus status, object result);
        void SignalProgress(int percentage, string message);
    }
}
