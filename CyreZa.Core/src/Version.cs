/*
 * Turns a text condition into a tree of logic blocks whose result decides whether something is
 * visible. The text is read as an OR of AND groups. Each term compares two values, each either a
 * firmware variable, a firmware runtime or an integer constant. Init builds the tree and
 * subscribes to its ValueChanged event, so a change in any referenced value raises
 * VisibilityChanged. IsVisible reads the tree's current result. Init may be called again to
 * replace the tree, and Dispose detaches and releases it.
 */
using System;
using Valvario.Common;
using System.Collections.Generic;

namespace CyreZa.Core
{
    public class VisibilityChecker : IDisposable
    {
        /// <summary>
        /// Makes Dispose run its cleanup once; later calls do nothing.
        /// </summary>
        private bool disposed = false;
        private string _visibilityString = "";

        private readonly IValvarioFirmware _parentFirmware;
        /// <summary>
        /// Root OR block of the current tree; null after Dispose, which makes IsVisible return
        /// true.
        /// </summary>
        private ILogicOperator? _logic;

        public event EventHandler<VisibilityEventArgs>? VisibilityChanged;

        /// <summary>
        /// Evaluated on each access rather than cached, so it always reflects the tree's current
        /// result.
        /// </summary>
        public bool IsVisible => this.CheckVisibility();

        public VisibilityChecker(IValvarioFirmware parentFirmware, string visibilityString = "")
        {
            _parentFirmware = parentFirmware;
            Init(visibilityString);
        }

        /// <summary>
        /// The old tree is unsubscribed and disposed before the new one is built, so it can no
        /// longer raise VisibilityChanged. There is no bracket handling, and "||" binds loosest.
        /// For example, "Var[12]==1 &amp;&amp; Dev || Rt[3]&gt;0" gives two AND groups:
        /// {Var[12]==1, Dev} and {Rt[3]&gt;0}.
        /// </summary>
        public void Init(string visibilityString)
        {
            _visibilityString = visibilityString.Trim();

            if (_logic != null)
            {
                _logic.ValueChanged -= Logic_ValueChanged;
            }
            _logic?.Dispose();

            _logic = new LogicBlockOr();

            _logic.ValueChanged += Logic_ValueChanged;

            string[] and = _visibilityString.Split("||", StringSplitOptions.RemoveEmptyEntries);
            foreach (string a in and)
            {
                ILogicOperator andBlock = new LogicBlockAnd();
                string[] or = a.Trim().Split("&&", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (string o in or)
                {
                    // The developer flag is read once, here, and turned into a constant. A later
                    // change to AppConfig.DeveloperMode only takes effect after Init runs again.
                    if(o == "DevMode" || o == "Dev" || o == "Developer")
                    {
                        IValueHolder left = CreateLogicValue(_parentFirmware, AppConfig.DeveloperMode ? "1" : "0");
                        IValueHolder right = CreateLogicValue(_parentFirmware, "1");

                        IValueHolder varEqualTodevMode = new LogicEqualTo(left, right);
                        andBlock.AddValue(varEqualTodevMode);
                    }
                    else if (o.CaseInsensitiveContains("=="))
                    {
                        string[] parts = o.Split("==", StringSplitOptions.RemoveEmptyEntries);
                        // Only the first two parts are used, so "a==b==c" compares a with b. A
                        // term like "==1" leaves one part after empty entries are removed and adds
                        // nothing.
                        if(parts.Length >= 2)
                        {
                            IValueHolder? left = CreateLogicValue(_parentFirmware, parts[0]);
                            IValueHolder? right = CreateLogicValue(_parentFirmware, parts[1]);

                            // A side that is empty, unparsable or refers to an unknown variable
                            // makes CreateLogicValue return null. The whole term is then dropped,
                            // leaving the AND group with fewer conditions. A term with no known
                            // operator is dropped the same way.
                            if(left != null && right != null)
                            {
                                IValueHolder varEqualTo = new LogicEqualTo(left, right);
                                andBlock.AddValue(varEqualTo);
                            }
                        }
                    }
                    else if (o.CaseInsensitiveContains("!="))
                    {
                        string[] parts = o.Split("!=", StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            IValueHolder? left = CreateLogicValue(_parentFirmware, parts[0]);
                            IValueHolder? right = CreateLogicValue(_parentFirmware, parts[1]);

                            if (left != null && right != null)
                            {
                                IValueHolder varNotEqualTo = new LogicNotEqualTo(left, right);
                                andBlock.AddValue(varNotEqualTo);
                            }
                        }
                    }
                    else if (o.CaseInsensitiveContains("<="))
                    {
                        string[] parts = o.Split("<=", StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            IValueHolder? left = CreateLogicValue(_parentFirmware, parts[0]);
                            IValueHolder? right = CreateLogicValue(_parentFirmware, parts[1]);

                            if (left != null && right != null)
                            {
                                IValueHolder varLessThanOrEqTo = new LogicLessThanOrEqualTo(left, right);
                                andBlock.AddValue(varLessThanOrEqTo);
                            }
                        }
                    }
                    else if (o.CaseInsensitiveContains(">="))
                    {
                        string[] parts = o.Split(">=", StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            IValueHolder? left = CreateLogicValue(_parentFirmware, parts[0]);
                            IValueHolder? right = CreateLogicValue(_parentFirmware, parts[1]);

                            if (left != null && right != null)
                            {
                                IValueHolder varGreaterThanOrEqTo = new LogicGreaterThanOrEqualTo(left, right);
                                andBlock.AddValue(varGreaterThanOrEqTo);
                            }
                        }
                    }
                    else if (o.CaseInsensitiveContains("<"))
                    {
                        string[] parts = o.Split("<", StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            IValueHolder? left = CreateLogicValue(_parentFirmware, parts[0]);
                            IValueHolder? right = CreateLogicValue(_parentFirmware, parts[1]);

                            if (left != null && right != null)
                            {
                                IValueHolder varLessThanTo = new LogicLessThan(left, right);
                                andBlock.AddValue(varLessThanTo);
                            }
                        }
                    }
                    else if (o.CaseInsensitiveContains(">"))
                    {
                        string[] parts = o.Split(">", StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            IValueHolder? left = CreateLogicValue(_parentFirmware, parts[0]);
                            IValueHolder? right = CreateLogicValue(_parentFirmware, parts[1]);

                            if (left != null && right != null)
                            {
                                IValueHolder varGreaterThanTo = new LogicGreaterThan(left, right);
                                andBlock.AddValue(varGreaterThanTo);
                            }
                        }
                    }
                }
                if (andBlock != null)
                {
                    // The group is added even when none of its terms were built.
                    _logic.AddValue(andBlock);
                }
            }
        }

        private void Logic_ValueChanged(object? sender, ValueChangedEventArgs e)
        {
            VisibilityChanged?.Invoke(this, new VisibilityEventArgs(this));
        }

        /// <summary>
        /// Returns null for text that fails HasData(false) or when no firmware is given. A
        /// "Var[...]" or "Rt[...]" reference becomes a DynamicValue bound to a firmware variable or
        /// runtime. A plain integer becomes a ConstantValue. Any other text gives null.
        /// </summary>
        public static IValueHolder? CreateLogicValue(IValvarioFirmware? firmware, string? logicDef)
        {
            IValueHolder? hold = null;

            if (!logicDef.HasData(false))
                return null;

            if (firmware == null)
                return null;

            logicDef = logicDef.Trim();
            if (logicDef.CaseInsensitiveContains("Var[") || logicDef.CaseInsensitiveContains("Rt["))
            {
                ValueHolderTypes valueHolderType = ValueHolderTypes.NotSet;

                if (logicDef.CaseInsensitiveContains("Var["))
                {
                    // Assumes the text starts with the prefix and ends with one closing bracket.
                    // The test above checks only that the prefix appears somewhere.
                    logicDef = logicDef.Remove(0, 4);
                    logicDef = logicDef.Remove(logicDef.Length - 1, 1);
                    valueHolderType = ValueHolderTypes.DynamicVariable;
                }
                else if (logicDef.CaseInsensitiveContains("Rt["))
                {
                    logicDef = logicDef.Remove(0, 3);
                    logicDef = logicDef.Remove(logicDef.Length - 1, 1);
                    valueHolderType = ValueHolderTypes.DynamicRuntime;
                }

                string[]? parts = logicDef.Split([' ', Convert.ToChar(44)], StringSplitOptions.RemoveEmptyEntries);

                int id = -1;
                uint mask = uint.MaxValue;
                int offset = 0;

                // A token starting with m sets the mask, a token starting with o sets the offset,
                // and any other token sets the id; later tokens overwrite earlier ones. For
                // "Var[12 m255 o4]" this gives id 12, mask 255 and offset 4. A failed TryParse
                // still writes 0 to its target, so an unparsable id token yields id 0.
                foreach (string part in parts)
                {
                    string chk = part.Trim();
                    if (chk.StartsWith("m", StringComparison.InvariantCultureIgnoreCase))
                        uint.TryParse(chk.Remove(0, 1), out mask);
                    else if (chk.StartsWith("o", StringComparison.InvariantCultureIgnoreCase))
                        int.TryParse(chk.Remove(0, 1), out offset);
                    else
                        int.TryParse(chk, out id);
                }

                // Without an id token, id stays -1 and null is returned. The same happens when the
                // firmware has no variable or runtime with that id.
                if (id >= 0)
                {
                    if (valueHolderType == ValueHolderTypes.DynamicVariable)
                    {
                        IVariable? foundVar = firmware?.FindVariableByID(id);
                        if (foundVar != null)
                        {
                            hold = new DynamicValue(foundVar, mask, offset);
                        }
                    }
                    else if (valueHolderType == ValueHolderTypes.DynamicRuntime)
                    {
                        IRuntime? foundRt = firmware?.Runtimes?.GetRuntime(id);
                        if (foundRt != null)
                        {
                            hold = new DynamicValue(foundRt, mask, offset);
                        }
                    }
                }
            }
            else if (int.TryParse(logicDef, out int a))
            {
                hold = new ConstantValue(a);
            }

            return hold;
        }

        /// <summary>
        /// Without a tree, which is the case after Dispose, the result counts as visible.
        /// </summary>
        protected bool CheckVisibility()
        {
            bool visible = true;

            if (_logic != null)
            {
                visible = _logic.Result;
            }

            return visible;
        }
        /// <summary>
        /// The handler is removed before disposing the tree, so tearing it down cannot raise
        /// VisibilityChanged.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                if (_logic != null)
                {
                    _logic.ValueChanged -= Logic_ValueChanged;
                    _logic.Dispose();
                    _logic = null;
                }

                disposed = true;
            }
        }
    }
    /// <summary>
    /// Carries the checker whose result changed; the parameterless constructor leaves Checker null.
    /// </summary>
    public class VisibilityEventArgs : EventArgs
    {
        public VisibilityChecker? Checker { get; set; }

        public VisibilityEventArgs() 
        {
        }
        public VisibilityEventArgs(VisibilityChecker visibilityChecker)
        {
            Checker = visibilityChecker;
        }
    }
}
