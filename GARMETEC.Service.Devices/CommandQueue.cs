/*
 * Runs submitted commands one at a time, in submission order, and publishes submitted, started,
 * progress and completed events for visible ones. Submit enqueues under the queue lock and calls
 * ProcessNextItem. That method starts the head command only when no command is current and no
 * parent device holds the queue, and the command's Perform then runs on a thread-pool thread. The
 * command's Complete event, or an exception in ProcessItem, clears the current command and
 * schedules the next one through AsyncProcessNextItem. ParentState lets a node mark the queue busy
 * through a counter, which also stops dequeuing until it is released.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using GARMETEC.Service.Core.General;
using GARMETEC.Service.Api;
using GARMETEC.Service.Api.Devices;

using GARMETEC.NGC.Interfaces.Utilities;
using GARMETEC.Service.Devices.Interfaces;
using log4net;

namespace GARMETEC.Service.Devices
{
    internal class CommandQueue : IID, IIsEmpty
    {
        /// <summary>
        /// Callers fill the placeholders as id, target name, info text and command name, so {3}
        /// prints the command name after type and {2} prints the info.
        /// </summary>
        const string LOGFORMAT = "FILTER:COMMANDS id: {0}, name: {1} type:{3}, additional info: {2}";

        readonly static ILog _log = LogManager.GetLogger(typeof (CommandQueue));
        private readonly Guid _guid = Guid.NewGuid();
        Queue<Command> _commands;
        /// <summary>
        /// Count of ParentState holders marking this queue busy; while it is non-zero no queued
        /// command starts, even when none is current.
        /// </summary>
        uint _processingCount;
        /// <summary>
        /// The command handed to the thread pool and not yet completed; a non-null value also stops
        /// dequeuing.
        /// </summary>
        Command _current;
        readonly IEventPublisher _eventPublisher;

        /// <summary>
        /// Caches the IsLoggable answer for each Args type, so the attribute lookup runs once per
        /// type.
        /// </summary>
        readonly Dictionary<Type, bool> _loggableCommand = new Dictionary<System.Type, bool>();

        public CommandQueue(IEventPublisher eventPublisher)
        {
            _eventPublisher = eventPublisher;
            _commands = new Queue<Command>();
        }


        #region IID Members

        public Guid ID { get { return _guid; } }

        #endregion

        #region IIsEmpty Members

        /// <summary>
        /// Check for empty Command Queue 
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                bool ret;
                // True only with no pending command, no current command and a zero processing
                // count.
                lock (this)
                    ret = (_commands.Count == 0 && IsProcessing() == false);
                return ret;
            }
        }
        #endregion

        /// <summary>
        /// Per-node flag recording whether the node has added one to its command queue's processing
        /// count, so repeated SetActive calls count once and clearing undoes only what was added.
        /// </summary>
        public class ParentState : IParentState
        {
            bool _isActive = false;
            readonly Node _node;

            public ParentState(Node node)
            {
                _node = node;
            }

            #region IParentState

            bool IParentState.IsActive
            {
                get
                {
                    bool ret;
                    lock (this)
                        ret = _isActive;
                    return ret;
                }
            }

            /// <summary>
            /// Returns true only on the call that switches from inactive to active and increments
            /// the count; later calls return false and change nothing.
            /// </summary>
            bool IParentState.SetActive()
            {
                bool inactive;
                lock (this)
                {
                    inactive = !_isActive;
                    if (_isActive == false)
                    {
                        _node.Commands.AddProcessingDevice();
                        _isActive = true;
                    }
                    return inactive;
                }
            }

            /// <summary>
            /// Clears only when the queue has no current command; while a command runs the flag
            /// stays set and the result is false. Returns true when inactive afterwards, including
            /// when it was never active.
            /// </summary>
            bool IParentState.ClearActive()
            {
                bool active;
                lock (this)
                {
                    if (_isActive == true)
                    {
                        _isActive = !_node.Commands.CheckRemoveProcessingDevice();
                    }
                    active = !_isActive;
                }
                return active;
            }
            /// <summary>
            /// Drops the count even while a command is running, which also schedules another
            /// dequeue attempt.
            /// </summary>
            void IParentState.ForceClearActive()
            {
                lock (this)
                {
                    if (_isActive == true)
                    {
                        _node.Commands.ForceRemoveProcessingDevice();
                    }
                    _isActive = false;
                }
            }

            #endregion
        }

        /// <summary>
        /// Moves pending commands whose Target is the same object as target into another queue and
        /// keeps the rest in their order; the running command is not touched.
        /// </summary>
        public void MovePendingCommands(CommandQueue to,ICommandTarget target )
        {
            const string MSG = "CommandQueue.MovePendingCommands() - Moving {0} commands";

            if (to == this)
                return;

            if (to == null)
                throw new ArgumentNullException("to");

            var commands = new List<Command>();
            lock (this)
            {
                Queue<Command> temp = new Queue<Command>();
                foreach (Command c in _commands )
                {
                    if (c.Target == target)
                        commands.Add(c);
                    else
                        temp.Enqueue(c);
                }
                // The remaining commands replace the pending queue as a new queue in their
                // original relative order.
                _commands = temp;
            }

            Trace.WriteLine(string.Format(MSG, commands.Count));
            // Called after this queue's lock is released, so the two queue locks are not held
            // together here; the moved commands go behind the other queue's pending ones, and no
            // submitted events are raised again.
            to.SilentSubmit(commands.ToArray());
        }

        /// <summary>
        /// The submitted event is published before ProcessNextItem, so for a command that starts at
        /// once, subscribers see submitted before started.
        /// </summary>
        public void Submit(Command cmd)
        {
            if (cmd == null)
                throw new ArgumentNullException();

            lock (this)
            {
                if (_log.IsInfoEnabled)
                    _log.Info(string.Format(LOGFORMAT, cmd.ID, cmd.Target.Name, "In submit command", cmd.Name));

                _commands.Enqueue(cmd);
                OnSubmitted(cmd, GetPublisher(cmd));
                ProcessNextItem();
            }
        }

        /// <summary>
        /// Drops pending commands only; the current command keeps running, and its completion still
        /// tries to start the next.
        /// </summary>
        public virtual void Clear()
        {
            lock (this)
            {
                _commands.Clear();
            }
        }
        public Command CurrentCommand
        {
            get
            {
                lock (this)
                    return _current;
            }
        }

        protected virtual void OnSubmitted(Command cmd, IPublisher publisher)
        {
            // Invisible commands still run; they only skip the events here and in the other On
            // methods.
            if (cmd.Visible == false)
                return;

            var e = new CommandSubmittedEvent(
                RemotableResourceManager.Instance,
                cmd,
                publisher,
                IsLoggable(cmd));

            _eventPublisher.Publish(e, cmd.SessionID);
        }
        protected virtual void OnStarted(Command cmd, IPublisher publisher)
        {
            if (cmd.Visible == false)
                return;

            var e = new CommandStartedEvent(
                RemotableResourceManager.Instance,
                cmd,
                publisher,
                IsLoggable(cmd));

            _eventPublisher.Publish(e, cmd.SessionID);
        }

        protected virtual void OnProgress(Command cmd, int percentComplete, LocalisedMessage msg, IPublisher publisher)
        {
            if (cmd.Visible == false)
                return;

            var e = new CommandProgressEvent(cmd, percentComplete, msg, publisher);

            _eventPublisher.Publish(e, cmd.SessionID);
        }

        protected virtual void OnCompleted(Command cmd, CmdStatus status, object result, IPublisher publisher)
        {
            if (cmd.Visible == false)
                return;

            var e = new CommandCompletedEvent(
                                RemotableResourceManager.Instance,
                                cmd,
                                status,
                                result,
                                publisher,
                                IsLoggable(cmd));

            _eventPublisher.Publish(e, cmd.SessionID);
        }

        /// <summary>
        /// Enqueues without submitted events, as MovePendingCommands needs, then tries to start
        /// one.
        /// </summary>
        private void SilentSubmit(Command[] cmds)
        {
            lock (this)
            {
                foreach (Command c in cmds )
                    _commands.Enqueue(c);
                ProcessNextItem();
            }
        }

        /// <summary>
        /// Null Args is not loggable. Otherwise the first Browsable attribute on the Args type,
        /// inherited ones included, decides, and a type without one is loggable. Example: an Args
        /// type marked Browsable(false) yields false, cached for later commands of that type.
        /// </summary>
        private bool IsLoggable(ICommand cmd)
        {
            object oArgs;
            if ((oArgs=cmd.Args) == null ) return false;

            bool loggable = false;
            Type type = oArgs.GetType();
            if ( _loggableCommand.TryGetValue(type, out loggable) == false)
            {
                object[] attrs = type.GetCustomAttributes(typeof(BrowsableAttribute), true);
                if (attrs.Length > 0)
                {
                    BrowsableAttribute attr = (BrowsableAttribute)attrs[0];
                    loggable = attr.Browsable;
                }
                else
                    loggable = true;
                _loggableCommand[type] = loggable;
            }
            return loggable;
        }

        private bool IsProcessing()
        {
            bool ret;
            lock (this)
                ret = (_processingCount != 0 || _current != null);
            return ret;
        }



        private Command Dequeue()
        {
            if (_commands.Count == 0)
                return null;
            return _commands.Dequeue();
        }

        /// <summary>
        /// Starts at most one command per call. The lock is held while the work item is queued and
        /// the started event is published, so OnCommandCompleted, which takes the same lock, cannot
        /// publish completion before started.
        /// </summary>
        private void ProcessNextItem()
        {
            Command item;

            lock (this)
            {
                if (IsProcessing())
                {
                    return;
                }

                if ((item = Dequeue()) == null)
                {
                    return;
                }

                if (_log.IsInfoEnabled)
                    _log.Info(string.Format(LOGFORMAT, item.ID, item.Target.Name, "Dequeued next command to process", item.Name));

                // Set before the work is queued, so IsProcessing already reports busy to any
                // concurrent caller.
                _current = item;
                ThreadPool.QueueUserWorkItem(ProcessItem, item);
                OnStarted(_current, GetPublisher(_current));
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The target name and ID are read in their own try, so a
        /// throwing Target still leaves logging values ('?' and an empty Guid).
        /// </summary>
        private void ProcessItem(object item)
        {
            Command cmd = item as Command;
            Guid guid = Guid.Empty;
            string name = "?";

            try
            {
                name = cmd.Target.Name;
                guid = cmd.ID;
            }
            catch (Exception e)
            {
                _log.Error(e);
            }

            try
            {
                if (_log.IsInfoEnabled)
                    _log.Info(string.Format(LOGFORMAT, guid, name, "Entered ProcessItem", cmd.Name));

                // If Args does not implement ICommandExecute, exec is null, the subscription below
                // throws, and the catch fails the command.
                ICommandExecute exec = cmd.Args as ICommandExecute;

                // Handlers are attached before Perform, so a command that completes synchronously
                // inside Perform is still seen.
                exec.Complete += OnCommandCompleted;

                ICommandProgress prog = exec as ICommandProgress;
                if (prog != null)
                    prog.Progress += OnCommandProgress;

                // A CommandNuker is built for the command and the event publisher; no reference to
                // it is kept here.
                new CommandNuker(cmd, _eventPublisher);

                exec.Perform();
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                // A command that cannot run, or whose Perform throws, completes as failed the way
                // OnCommandCompleted completes one, so the queue moves on. A command that already
                // completed (and may have been followed by the next) is left alone.
                lock (this)
                {
                    if (_current == cmd)
                    {
                        ICommandExecute exec = cmd.Args as ICommandExecute;
                        if (exec != null)
                        {
                            exec.Complete -= OnCommandCompleted;
                            ICommandProgress prog = exec as ICommandProgress;
                            if (prog != null)
                                prog.Progress -= OnCommandProgress;
                        }
                        OnCompleted(_current, new CmdStatus(CmdResponse.Failed, new LocalisedMessage(ex.Message)), null, GetPublisher(_current));
                        _current = null;
                        AsyncProcessNextItem();
                    }
                }
            }
            finally
            {
                if (_log.IsInfoEnabled)
                    _log.Info(string.Format(LOGFORMAT, guid, name, "Exit ProcessItem", cmd.Name));
            }
        }

        private void OnCommandProgress(object sender, CommandProgressEventArgs args)
        {
            // Progress is attributed to whatever _current holds, read without the lock.
            OnProgress(_current, args.PercentComplete, args.Message, GetPublisher(_current));
        }

        /// <summary>
        /// Handler for the running command's Complete event. It detaches both handlers so that
        /// command object cannot complete this queue twice, publishes completion if a command is
        /// still current, and always schedules the next dequeue.
        /// </summary>
        private void OnCommandCompleted(object sender, CommandCompleteEventArgs args)
        {
            lock (this)
            {
                ICommandExecute cmd = args.Command;
                CmdStatus status = args.Status;
                object result = args.Result;

                cmd.Complete -= OnCommandCompleted;

                ICommandProgress prog = cmd as ICommandProgress;
                if (prog != null)
                    prog.Progress -= OnCommandProgress;

                // Null when the exception path in ProcessItem has already failed and cleared this
                // command; then no second completion event is published.
                if (_current != null)
                {
                    OnCompleted(_current, status, result, GetPublisher(_current));
                    if (_log.IsInfoEnabled)
                        _log.Info(string.Format(LOGFORMAT, _current.ID, _current.Target.Name, "after OnCompleted", _current.Name));

                    _current = null;
                }
                // Scheduled asynchronously rather than called, so the next command is not started
                // on the thread raising Complete while this handler runs.
                AsyncProcessNextItem();
            }
        }

        private void AddProcessingDevice()
        {
            lock (this)
            {
                IsProcessing();
                // checked makes an overflow of the counter throw OverflowException instead of
                // wrapping.
                checked { ++_processingCount; }
                IsProcessing();
            }
        }

        /// <summary>
        /// Removes this holder's count only when no command is current and returns whether it did;
        /// otherwise the caller's flag stays set.
        /// </summary>
        private bool CheckRemoveProcessingDevice()
        {
            bool remove;
            lock (this)
            {
                IsProcessing();
                remove = (_current == null);
                if (remove == true)
                    ForceRemoveProcessingDevice();
                IsProcessing();
            }
            return remove;
        }

        private void ForceRemoveProcessingDevice()
        {
            lock (this)
            {
                IsProcessing();
                // At zero the checked decrement throws OverflowException instead of wrapping to
                // uint.MaxValue.
                checked { --_processingCount; }
                IsProcessing();
                // With the count possibly back at zero, a pending command may now start.
                AsyncProcessNextItem();
                IsProcessing();
            }
        }

        /// <summary>
        /// Runs ProcessNextItem through the delegate's BeginInvoke, so it executes on another
        /// thread and waits there for the queue lock the caller holds.
        /// </summary>
        private void AsyncProcessNextItem()
        {
            ThreadStart thd = ProcessNextItem;
            thd.BeginInvoke(null, null);
        }

        /// <summary>
        /// Events name the target as publisher when it implements IPublisher, and the command
        /// itself otherwise.
        /// </summary>
        private static IPublisher GetPublisher(Command cmd)
        {
            IPublisher pub = cmd.Target as IPublisher;
            if (pub != null) return pub;
            return cmd;
        }
    }
}
