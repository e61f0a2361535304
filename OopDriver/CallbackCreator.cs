/*
 * Tracks remote driver operations by a fresh Guid and routes the host's callbacks back to the
 * waiting command. RegisterHandler stores the handler, the completion and the host process under a
 * new id. It returns a Callback that pairs that id with the one shared instance, which is a
 * MarshalByRefObject. Complete removes the entry, runs the handler and signals completion, while
 * Progress only forwards progress. OnProcessTerminated fails every entry of a host that has
 * exited. The table is only touched under a lock on it, and handlers run outside that lock.
 */
using System;
using System.Collections.Generic;
using PrinterHost;
using System.Diagnostics;
using GARMETEC.Service.Api;

namespace OopDriver
{
	public class CallbackCreator : MarshalByRefObject, PrinterHost.IDriverResultHandler
	{
	    public delegate void DriverResultHandler(DriverResult result);
        private static CallbackCreator _instance = new CallbackCreator();
	    /// <summary>
	    /// Keyed by the Guid carried as callback state. An entry leaves only through Complete or
	    /// OnProcessTerminated.
	    /// </summary>
	    private static Dictionary<Guid, OutstandingOperation> _outstandingCallbacks = new Dictionary<Guid, OutstandingOperation>();

		public class Callback
		{
		    public readonly Object StateObject;
		    public readonly IDriverResultHandler Handler;

            public Callback(Object stateObject, IDriverResultHandler handler)
		    {
		        StateObject = stateObject;
		        Handler = handler;
		    }
		}

	    private class OutstandingOperation
	    {
            public readonly DriverResultHandler Handler;
            public readonly IOperationCompletion Completion;
            public readonly Process Process;

	        public OutstandingOperation(DriverResultHandler handler, IOperationCompletion completion, Process process)
	        {
	            Handler = handler;
	            Completion = completion;
	            Process = process;
	        }
	    }



	    

        public static Callback RegisterHandler(Process p, DriverResultHandler handler, IOperationCompletion completion)
	    {
	        if (p == null)
	        {
	            throw new ArgumentNullException("p", "Process cannot be null");
	        }
	        
            Guid id = Guid.NewGuid();

	        OutstandingOperation operation = new OutstandingOperation(handler, completion, p);
	        lock (_outstandingCallbacks)
	        {
	            _outstandingCallbacks.Add(id, operation);
	        }

	        // The state is the boxed Guid, which Complete and Progress cast back; state of any
	        // other type would throw there.
	        Callback c = new Callback(id, _instance);

	        return c;
	    }

        public static void OnProcessTerminated(Process p)
        {
            List<Guid> toRemove = new List<Guid>();
            List<OutstandingOperation> terminated = new List<OutstandingOperation>();
            lock(_outstandingCallbacks)
            {
                foreach(KeyValuePair<Guid, OutstandingOperation> kvp in _outstandingCallbacks)
                {
                    // Matched by process id: with entries for hosts 42, 42 and 43, a p.Id of 42
                    // selects the first two.
                    if (kvp.Value.Process.Id == p.Id)
                    {
                        toRemove.Add(kvp.Key);
                    }
                }

                // A second pass is needed because a Dictionary cannot be changed while it is being
                // enumerated.
                foreach(Guid id in toRemove)
                {
                    terminated.Add(_outstandingCallbacks[id]);
                    _outstandingCallbacks.Remove(id);
                }
            }

            // No result comes from a host that has gone: its operations complete as failed, through
            // their handlers as in Complete (so a download's temporary copies are removed).
            DriverResult failed = new DriverResult();
            // All three change lists share one empty array.
            failed.State.SystemProperties = failed.State.PropertyBag = failed.State.Configuration = new Change[0];
            failed.Status = Result.Fail;
            foreach (OutstandingOperation operation in terminated)
            {
                operation.Handler(failed);
                operation.Completion.SignalComplete(CmdStatus.Failed(), null);
            }
        }

		public override object InitializeLifetimeService()
		{
			// A null lease keeps this object alive for the life of the process, so the host's
			// proxy to it does not expire.
			return null;
		}

		public void Complete(DriverResult result, Object state)
		{
			Guid id = (Guid)state;

		    OutstandingOperation operation;
            lock (_outstandingCallbacks)
		    {
                if (!_outstandingCallbacks.TryGetValue(id, out operation))
		        {
		            // event must have timed out, so simply ignore the callback
                    return;
		        }
                // Removed before the handler runs, so a late duplicate call or a termination sweep
                // finds nothing and cannot complete the operation twice.
                _outstandingCallbacks.Remove(id);
		    }

		    operation.Handler(result);

            // Any status other than OK maps to a failed command status.
            CmdStatus status = (result.Status == Result.OK) ? CmdStatus.OK() : CmdStatus.Failed();

            operation.Completion.SignalComplete(status, result.CmdResultObject);
		}

        public void Progress(int percentage, string message, Object state)
        {
            Guid id = (Guid)state;
            OutstandingOperation operation;

            lock (_outstandingCallbacks)
            {
                // The entry stays in place, because progress may arrive many times before
                // Complete.
                if (!_outstandingCallbacks.TryGetValue(id, out operation))
                {
                    // event must have timed out, so simply ignore the callback
                    return;
                }
            }

            operation.Completion.SignalProgress(percentage, message);
        }
    }
}
