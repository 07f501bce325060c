/*
 * Keeps separate undo and redo stacks for each named context and replays entries against the
 * current one. SetContext selects the stacks that AddUndo, Undo, AddRedo and Redo use; while
 * suspended, or while the context fails HasData, those calls do nothing and CanUndo and CanRedo
 * report false. A new undo normally discards the context's redo stack, and the undo stack keeps at
 * most MaxUndoEntries. UndoStateChanged fires when a current stack gains its first entry or loses
 * its last, when ClearRedo drops a stack, and on SetContext and ClearAll.
 */
using System;
using System.Collections.Generic;
using Valvario.Common;

namespace CyreZa.Core;

public class UndoManager
{
    #region OBSERVERS

    /// <summary>
    /// The event is static, so one subscription hears every UndoManager instance; the sender tells
    /// them apart.
    /// </summary>
    public static event EventHandler UndoStateChanged;

    #endregion

    #region VARIABLES

    /// <summary>
    /// Stacks are keyed by context name and kept when the context changes, so returning to a
    /// context restores its history.
    /// </summary>
    private Dictionary<string, Stack<IUndoEntry>> _undoStack = new Dictionary<string, Stack<IUndoEntry>>();
    private Dictionary<string, Stack<IUndoEntry>> _redoStack = new Dictionary<string, Stack<IUndoEntry>>();

    private string _currentContext = "";

    private const int MaxUndoEntries = 50;

    private bool _isSuspended;

    #endregion

    #region METHODS

    public void Suspend()
    {
        _isSuspended = true;
        Factory.Logger.Log("Undo Manager - Suspend");
    }

    /// <summary>
    /// Clears all history only when the manager was actually suspended and clearAll is true;
    /// resuming an active manager keeps its history.
    /// </summary>
    public void Resume(bool clearAll = true)
    {
        if (_isSuspended && clearAll)
        {
            ClearAll();
        }

        Factory.Logger.Log("Undo Manager - Resume");
        _isSuspended = false;
    }

    public void ClearAll()
    {
        _currentContext = "";
        _undoStack.Clear();
        _redoStack.Clear();
        Factory.Logger.Log("Undo Manager - Clear All");
        UndoStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SetContext(string context)
    {
        _currentContext = context;
        Factory.Logger.Log("Undo Manager - Set Context: " + context);
        UndoStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void AddUndo(IUndoEntry undoEntry, bool clearRedo = true)
    {
        if (_isSuspended)
        {
            return;
        }

        if (!_currentContext.HasData())
        {
            return;
        }

        if (!_undoStack.ContainsKey(_currentContext))
        {
            _undoStack[_currentContext] = new Stack<IUndoEntry>();
        }

        var stack = _undoStack[_currentContext];

        bool wasEmpty = stack.Count == 0;

        stack.Push(undoEntry);

        // Stack.ToArray lists the newest entry first, so rebuilding from the second-to-last
        // element down drops only the oldest entry: 51 entries become the newest 50, in their
        // original order.
        if (stack.Count > MaxUndoEntries)
        {
            IUndoEntry[] array = stack.ToArray();
            stack.Clear();
            for (int i = array.Length - 2; i >= 0; i--)
            {
                stack.Push(array[i]);
            }
        }

        // A fresh edit makes the redo history stale, so the redo stack is dropped unless the
        // caller passes clearRedo false.
        if (clearRedo)
        {
            ClearRedo();
        }

        // Raised only on the change from empty to non-empty, the only point where CanUndo flips
        // here.
        if (wasEmpty)
        {
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool CanUndo()
    {
        if (_isSuspended)
        {
            return false;
        }

        if (!_currentContext.HasData())
        {
            return false;
        }

        return _undoStack.ContainsKey(_currentContext) && _undoStack[_currentContext].Count > 0;
    }

    public void Undo()
    {
        if (!_currentContext.HasData())
        {
            return;
        }

        if (_isSuspended)
        {
            return;
        }

        if (CanUndo())
        {
            var stack = _undoStack[_currentContext];

            // The entry is popped before it runs, so it leaves the stack even if its Undo throws;
            // a null entry is popped and skipped.
            IUndoEntry undoEntry = stack.Pop();
            Factory.Logger.Log("[UNDO] " + _currentContext, LogLevel.Debug);

            if (undoEntry != null)
            {
                undoEntry.Undo();
            }

            if (stack.Count == 0)
            {
                UndoStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Unlike AddUndo, this leaves the undo stack alone and applies no size cap.
    /// </summary>
    public void AddRedo(IUndoEntry redoEntry)
    {
        if (_isSuspended)
        {
            return;
        }

        if (!_currentContext.HasData())
        {
            return;
        }

        if (!_redoStack.ContainsKey(_currentContext))
        {
            _redoStack[_currentContext] = new Stack<IUndoEntry>();
        }

        var redoStack = _redoStack[_currentContext];

        bool wasEmpty = redoStack.Count == 0;

        redoStack.Push(redoEntry);

        if (wasEmpty)
        {
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ClearRedo()
    {
        // Removes the whole stack rather than emptying it, and ignores suspension; the event fires
        // only if the current context had a redo stack.
        if (_redoStack.Remove(_currentContext))
        {
            UndoStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool CanRedo()
    {
        if (_isSuspended)
        {
            return false;
        }

        if (!_currentContext.HasData())
        {
            return false;
        }

        return _redoStack.ContainsKey(_currentContext) && _redoStack[_currentContext].Count > 0;
    }

    public void Redo()
    {
        if (_isSuspended)
        {
            return;
        }

        if (!_currentContext.HasData())
        {
            return;
        }

        if (CanRedo())
        {
            var redoStack = _redoStack[_currentContext];

            IUndoEntry undoEntry = redoStack.Pop();
            Factory.Logger.Log("[REDO] " + _currentContext, LogLevel.Debug);

            if (undoEntry != null)
            {
                undoEntry.Redo();
            }

            if (redoStack.Count == 0)
            {
                UndoStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    #endregion
}
