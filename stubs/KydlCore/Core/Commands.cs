// Small working replacement of KydlCore's commands and dispatcher, not the real library.
using System;
using System.Collections.Generic;

namespace KydlCore.Core
{
    public partial interface ICommand<TResult> { }

    public partial interface ICommandHandler<TCmd, TResult> where TCmd : ICommand<TResult>
    {
        OperationResponse<TResult> Handle(TCmd command);
    }

    public partial class CommandDispatcher
    {
        readonly Action<string> _log;
        readonly Dictionary<Type, Func<object, object>> _handlers = new();

        public CommandDispatcher(Action<string> log) { _log = log; }

        public void Register<TCmd, TResult>(ICommandHandler<TCmd, TResult> handler) where TCmd : ICommand<TResult>
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
            _handlers[typeof(TCmd)] = c => handler.Handle((TCmd)c);
            _log?.Invoke("CommandDispatcher: " + typeof(TCmd).Name + " -> " + handler.GetType().Name);
        }

        public OperationResponse<TResult> Dispatch<TResult>(ICommand<TResult> command)
        {
            if (command == null) return Answer(OperationResponse<TResult>.Failed("no command"), "null");
            Type type = command.GetType();
            if (!_handlers.TryGetValue(type, out Func<object, object> handler))
                return Answer(OperationResponse<TResult>.Failed("no handler registered for " + type.Name), type.Name);
            try
            {
                var r = handler(command) as OperationResponse<TResult>;
                return Answer(r ?? OperationResponse<TResult>.Failed(type.Name + ": the handler gave no answer"), type.Name);
            }
            catch (Exception e)
            {
                return Answer(OperationResponse<TResult>.Of(ResponseStatus.Error, type.Name + " threw " + e.GetType().Name + ": " + e.Message), type.Name);
            }
        }

        OperationResponse<TResult> Answer<TResult>(OperationResponse<TResult> r, string name)
        {
            _log?.Invoke("CommandDispatcher: " + name + " -> " + r);
            return r;
        }
    }
}
