/*
 * Runs a startup coroutine by flattening nested enumerators on an explicit stack, checking a
 * deadline before each step. Any exception from creation, the deadline, a step or disposal is
 * reported once through the failure callback when the outer iterator finishes or is disposed.
 * Disposing it early counts as cancellation.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Valnetix.FalseSonNativeSkins
{
    internal static class StartupGuard
    {
        // Explicit stack iteration keeps the outer iterator disposable even
        // while a cancelled retry deliberately abandons an already-yielded
        // inner startup iterator. A C# iterator cannot catch around its own
        // yield statement to propagate a downstream cleanup exception.
        internal static IEnumerator Run(
            Func<IEnumerator> create, Func<bool> expired, Action<Exception> failed)
        {
            var stack = new Stack<IEnumerator>();
            Exception failure = null;
            // A creation failure skips the loop and is reported from the finally block.
            try { stack.Push(create()); }
            catch (Exception exception) { failure = exception; }

            try
            {
                while (failure == null && stack.Count > 0)
                {
                    bool moved = false;
                    object current = null;
                    try
                    {
                        // The deadline is checked before every step, including the first.
                        if (expired())
                            throw new TimeoutException(
                                "False Son native pack startup deadline exceeded.");
                        IEnumerator instance = stack.Peek();
                        moved = instance.MoveNext();
                        if (moved) current = instance.Current;
                        else
                        {
                            // A finished iterator is popped and disposed so its parent resumes on
                            // the next pass.
                            stack.Pop();
                            (instance as IDisposable)?.Dispose();
                        }
                    }
                    catch (Exception exception) { failure = exception; }
                    if (failure != null) break;
                    if (!moved) continue;
                    // Yielded enumerators run inline, so the caller only sees non-enumerator
                    // values.
                    if (current is IEnumerator nested) stack.Push(nested);
                    else yield return current;
                }
            }
            finally
            {
                // Reaching here with unfinished iterators and no error means the consumer stopped
                // early.
                if (stack.Count > 0 && failure == null)
                    failure = new OperationCanceledException(
                        "False Son native pack startup iterator was cancelled.");
                while (stack.Count > 0)
                {
                    try { (stack.Pop() as IDisposable)?.Dispose(); }
                    catch (Exception exception) { failure ??= exception; }
                }
                if (failure != null)
                    try { failed(failure); } catch { }
            }
        }
    }
}
