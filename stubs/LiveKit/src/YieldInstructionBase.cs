// Stand-in for the LiveKit Unity SDK's yield instructions (Connect, PublishTrack): they complete
// when the stand-in answers and can be awaited directly.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LiveKit
{
    public abstract class YieldInstructionBase
    {
        private List<Action> _continuations = new List<Action>();

        public bool IsDone { get; private set; }
        public bool IsError { get; private set; }

        internal void Complete(bool error)
        {
            IsError = error;
            IsDone = true;
            var pending = _continuations;
            _continuations = new List<Action>();
            foreach (var c in pending) c();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly YieldInstructionBase _instruction;

            public Awaiter(YieldInstructionBase instruction) { _instruction = instruction; }

            public bool IsCompleted => _instruction.IsDone;

            public void OnCompleted(Action continuation)
            {
                if (_instruction.IsDone) continuation();
                else _instruction._continuations.Add(continuation);
            }

            public void GetResult() { }
        }
    }
}
