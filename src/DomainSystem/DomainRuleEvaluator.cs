/*
 * Evaluates script rules, boolean conditions and value expressions against a shared session store,
 * and carries out the variable, unlock-flag and if/elseif/else/ifend script commands. TryEvaluate
 * looks a rule up first among registered delegates, then among catalog rules, and otherwise passes
 * it. Conditions go through a recursive parser in which OR, AND, NOT and comparisons come down to
 * EvaluateValue, which reads literals and v[...] or flag[...] references. Arithmetic uses
 * recursive descent that calls back into EvaluateValue for each operand. Conditional commands push
 * and pop branch states on one stack, so if and ifend must pair up, and elseif and else need an
 * open block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NovelGame.CommandSystem;
using NovelGame.CurrentSystem;
using NovelGame.DebugSystem;
using NovelGame.DefinitionSystem;

namespace NovelGame.DomainSystem
{
    /// <summary>
    /// Outcome of one rule evaluation; a null message becomes empty so GetSummary and ToString
    /// never print null.
    /// </summary>
    public readonly struct DomainRuleEvaluationResult
    {
        public DomainRuleEvaluationResult(bool passed, string message)
        {
            Passed = passed;
            Message = message ?? string.Empty;
        }

        public bool Passed { get; }
        public string Message { get; }

        public string GetSummary()
        {
            return $"passed={Passed}, message={Message}";
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }

    public sealed class DomainRuleEvaluator
    {
        private readonly ModernCurrentSessionStore _currentSessionStore;
        private readonly DefinitionCatalog _definitionCatalog;
        /// <summary>
        /// Delegates added through Register, keyed ordinally so rule ids are case-sensitive;
        /// TryEvaluate checks these before the catalog, so a registered id overrides a built-in
        /// rule of the same name.
        /// </summary>
        private readonly Dictionary<string, Func<DomainRuleEvaluationRequest, DomainRuleEvaluationResult>> _evaluators =
            new Dictionary<string, Func<DomainRuleEvaluationRequest, DomainRuleEvaluationResult>>(StringComparer.Ordinal);
        /// <summary>
        /// One entry per open if block, innermost on top; if pushes, elseif and else replace the
        /// top entry, ifend pops and ifendreset empties the stack.
        /// </summary>
        private readonly Stack<ConditionalBranchState> _conditionalStates = new Stack<ConditionalBranchState>();
        /// <summary>
        /// Id of the most recent TryEvaluate call with a non-empty id, whether or not that id was
        /// found.
        /// </summary>
        private string _lastEvaluatedRuleId = string.Empty;
        /// <summary>
        /// Shared instance built once at type initialisation from the store and catalog instances;
        /// the public constructor can still create separate evaluators.
        /// </summary>
        private static readonly DomainRuleEvaluator _instance =
            new DomainRuleEvaluator(ModernCurrentSessionStore.Instance, DefinitionCatalog.Instance);

        public DomainRuleEvaluator(
            ModernCurrentSessionStore ModernCurrentSessionStore,
            DefinitionCatalog definitionCatalog)
        {
            // A null store or catalog throws at construction rather than at first use.
            _currentSessionStore = ModernCurrentSessionStore ?? throw new ArgumentNullException(nameof(ModernCurrentSessionStore));
            _definitionCatalog = definitionCatalog ?? throw new ArgumentNullException(nameof(definitionCatalog));
        }

        public static DomainRuleEvaluator Instance
        {
            get { return _instance; }
        }

        public string LastEvaluatedRuleId
        {
            get { return _lastEvaluatedRuleId; }
        }

        /// <summary>
        /// Number of open if blocks, for example 2 inside an if nested in another if.
        /// </summary>
        public int ConditionalDepth
        {
            get { return _conditionalStates.Count; }
        }

        public bool IsCurrentBranchActive
        {
            // Outside any if block everything is active. Every open block is checked, so a line runs
            // only when all enclosing blocks are active.
            get
            {
                foreach (var state in _conditionalStates)
                {
                    if (!state.IsCurrentBranchActive)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// An empty id or a null delegate is ignored without error; registering an id again
        /// replaces the earlier delegate.
        /// </summary>
        public void Register(string ruleId, Func<DomainRuleEvaluationRequest, DomainRuleEvaluationResult> evaluator)
        {
            if (string.IsNullOrEmpty(ruleId) || evaluator == null)
            {
                return;
            }

            ModernDebugTrace.Log("Domain", "[ARCH] Register: ruleId=" + ruleId);
            _evaluators[ruleId] = evaluator;
        }

        public bool TryEvaluate(string ruleId, string subjectKey, out DomainRuleEvaluationResult result)
        {
            return TryEvaluate(new DomainRuleEvaluationRequest(ruleId, subjectKey), out result);
        }

        /// <summary>
        /// Resolution order is registered delegate, then catalog rule, then the literal id
        /// condition, then a default pass. An id that is neither registered nor in the catalog
        /// returns true with Passed set and message Text, so the return value only reports a
        /// non-empty id, not that the rule exists.
        /// </summary>
        public bool TryEvaluate(DomainRuleEvaluationRequest request, out DomainRuleEvaluationResult result)
        {
            if (string.IsNullOrEmpty(request.RuleId))
            {
                result = new DomainRuleEvaluationResult(false, "ruleId is empty.");
                return false;
            }

            // Recorded before the lookup, so unknown ids also appear in snapshots.
            _lastEvaluatedRuleId = request.RuleId;

            if (_evaluators.TryGetValue(request.RuleId, out var evaluator))
            {
                result = evaluator(request);
                return true;
            }

            if (TryEvaluateBuiltInRule(request, out result))
            {
                return true;
            }

            // Reached only when the catalog has no condition rule; when it has one, the built-in
            // path above handles it and uses the catalog summary as the message.
            if (string.Equals(request.RuleId, "condition", StringComparison.Ordinal))
            {
                result = new DomainRuleEvaluationResult(EvaluateCondition(request.SubjectKey), "condition=" + request.SubjectKey);
                return true;
            }

            result = new DomainRuleEvaluationResult(true, "Text");
            return true;
        }

        /// <summary>
        /// Returns false only for a blank expression, so callers can tell a missing condition from
        /// one that evaluated to false.
        /// </summary>
        public bool TryEvaluateCondition(string expression, out bool passed)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                passed = false;
                return false;
            }

            passed = EvaluateCondition(expression);
            return true;
        }

        /// <summary>
        /// Dispatches on the normalized name and returns false both for names it does not handle
        /// and for known commands it rejects. It does not itself skip commands inside inactive
        /// branches, and the branch commands update the stack even inside inactive outer blocks.
        /// </summary>
        public bool TryHandleCommand(ScriptCommandRequest request)
        {
            ModernDebugTrace.Log("Domain", "domain command received. name=" + request.NormalizedCommandName + ", words=" + request.JoinWords(0, " | "));

            switch (request.NormalizedCommandName)
            {
                case "setvar":
                    return TryHandleSetVar(request);

                case "setchara":
                    return TryHandleUnlockFlag(request, "chara");

                case "setdict":
                    return TryHandleUnlockFlag(request, "dict");

                case "if":
                    return TryHandleIf(request);

                case "elseif":
                    return TryHandleElseIf(request);

                case "else":
                    return TryHandleElse();

                case "ifend":
                    return TryHandleIfEnd();

                // Drops every open block at once, whatever the depth, so unclosed if blocks no
                // longer affect IsCurrentBranchActive.
                case "ifendreset":
                    _conditionalStates.Clear();
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Blank text is false; otherwise the trimmed text is parsed by EvaluateBooleanExpression.
        /// </summary>
        public bool EvaluateCondition(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return false;
            }

            return EvaluateBooleanExpression(expression.Trim());
        }

        /// <summary>
        /// Literals and existing references are resolved before the operator scan, so -5, 1.5e-3
        /// and quoted text such as 'a-b' are never parsed as arithmetic.
        /// </summary>
        public SessionVariableValue EvaluateValue(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return SessionVariableValue.Empty;
            }

            var normalized = expression.Trim();
            if (TryResolveValueToken(normalized, out var directValue))
            {
                return directValue;
            }

            if (ContainsArithmeticOperator(normalized))
            {
                var arithmeticValue = EvaluateArithmeticExpression(normalized);
                // Arithmetic results whose fractional part is under 0.0001 in magnitude become
                // ints: 3 * 2 gives 6.0 and is stored as int 6, while 7 / 2 gives 3.5 and stays a
                // float.
                if (Math.Abs(arithmeticValue % 1d) < 0.0001d)
                {
                    return new SessionVariableValue((int)Math.Round(arithmeticValue));
                }

                return new SessionVariableValue((float)arithmeticValue);
            }

            // A never-set variable reference is Empty, as the compound operators treat it, so it
            // neither counts as true nor sorts above a number. Anything else unresolved is kept
            // as text, with its type inferred and any quotes removed.
            if (TryExtractBracketValue(normalized, "v[", out _))
            {
                return SessionVariableValue.Empty;
            }

            return SessionVariableValue.FromInferredText(Unquote(normalized));
        }

        /// <summary>
        /// Works like EvaluateValue but returns false for blank input instead of silently giving
        /// Empty.
        /// </summary>
        public bool TryEvaluateExpression(string expression, out SessionVariableValue value)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                value = SessionVariableValue.Empty;
                return false;
            }

            value = EvaluateValue(expression);
            return true;
        }

        /// <summary>
        /// Copies the current last rule id into a value that later evaluations do not change.
        /// </summary>
        public DomainRuleEvaluatorSnapshot CreateSnapshot()
        {
            return new DomainRuleEvaluatorSnapshot(_lastEvaluatedRuleId);
        }

        /// <summary>
        /// Handles only ids the catalog contains: the catalog entry supplies the message and the
        /// switch decides whether it passes. chara and dict read the flags that setchara and
        /// setdict write, so rule chara with subject hero checks flag chara:hero. Any other catalog
        /// id passes.
        /// </summary>
        private bool TryEvaluateBuiltInRule(DomainRuleEvaluationRequest request, out DomainRuleEvaluationResult result)
        {
            if (!_definitionCatalog.TryGetRule(request.RuleId, out var ruleDefinition))
            {
                result = default;
                return false;
            }

            switch (request.RuleId)
            {
                case "condition":
                    result = new DomainRuleEvaluationResult(EvaluateCondition(request.SubjectKey), ruleDefinition.Summary);
                    return true;

                case "flag":
                    result = new DomainRuleEvaluationResult(TryResolveFlag(request.SubjectKey), ruleDefinition.Summary);
                    return true;

                case "variable":
                    result = new DomainRuleEvaluationResult(TryResolveVariableTruth(request.SubjectKey), ruleDefinition.Summary);
                    return true;

                case "chara":
                    result = new DomainRuleEvaluationResult(TryResolveFlag("chara:" + request.SubjectKey), ruleDefinition.Summary);
                    return true;

                case "dict":
                    result = new DomainRuleEvaluationResult(TryResolveFlag("dict:" + request.SubjectKey), ruleDefinition.Summary);
                    return true;

                default:
                    result = new DomainRuleEvaluationResult(true, ruleDefinition.Summary);
                    return true;
            }
        }

        private bool TryHandleSetVar(ScriptCommandRequest request)
        {
            // Word 0 is not read here; words 1 to 4 are type, variable id, operator and
            // expression, so fewer than five words are rejected.
            if (request.Words.Count < 5)
            {
                ModernDebugTrace.Warning(
                    "Domain",
                    $"setvar rejected: expected at least 5 words. actual={request.Words.Count}, words={request.JoinWords(0, " | ")}");
                return false;
            }

            var typeToken = request.GetWordOrEmpty(1);
            var variableId = request.GetWordOrEmpty(2);
            var operandToken = request.GetWordOrEmpty(3);
            // Everything from word 4 on is joined back with commas, so an expression containing
            // commas stays one string.
            var expressionToken = request.JoinWords(4, ",");

            if (string.IsNullOrEmpty(variableId))
            {
                ModernDebugTrace.Warning("Domain", "setvar rejected: VariableId is empty.");
                return false;
            }

            // The expression is evaluated before anything is written, so a reference to the
            // variable itself, such as v[hp] + 1 when setting hp, sees the old value.
            var evaluatedValue = EvaluateValue(expressionToken);
            var currentValue = SessionVariableValue.Empty;
            var resolvedValue = evaluatedValue;

            // An existing variable is combined with the new value through the operator; a missing
            // one is treated as Empty for compound operators, while plain = takes the evaluated
            // value as is.
            if (_currentSessionStore.TryGetVariable(variableId, out currentValue))
            {
                // Example: hp holds int 3, and type int, operator += and expression 2 yield float
                // 5 here; the int coercion below turns it back into int 5.
                resolvedValue = ApplyAssignment(currentValue, evaluatedValue, operandToken);
            }
            else if (!string.Equals(operandToken, "=", StringComparison.Ordinal))
            {
                resolvedValue = ApplyAssignment(SessionVariableValue.Empty, evaluatedValue, operandToken);
            }

            // Type auto or an empty type keeps whatever type the expression or assignment
            // produced; CoerceType also returns unknown type names unchanged.
            if (!string.IsNullOrEmpty(typeToken) && !string.Equals(typeToken, "auto", StringComparison.OrdinalIgnoreCase))
            {
                resolvedValue = CoerceType(resolvedValue, typeToken);
            }

            ModernDebugTrace.Log("Domain", "setvar apply: varId=" + variableId + ", type=" + typeToken + ", op=" + operandToken + ", expr=" + expressionToken);
            _currentSessionStore.SetVariable(variableId, resolvedValue);
            return true;
        }

        /// <summary>
        /// Sets flag prefix:id to true, so setchara with id hero sets chara:hero, the key the chara
        /// rule reads.
        /// </summary>
        private bool TryHandleUnlockFlag(ScriptCommandRequest request, string prefix)
        {
            var targetId = request.GetWordOrEmpty(1);
            if (string.IsNullOrEmpty(targetId))
            {
                ModernDebugTrace.Warning("Domain", prefix + " unlock rejected: id is empty.");
                return false;
            }

            ModernDebugTrace.Log("Domain", prefix + " unlock: " + targetId);
            _currentSessionStore.SetFlag(prefix + ":" + targetId, true);
            return true;
        }

        private bool TryResolveFlag(string flagId)
        {
            // A missing flag counts as false.
            return _currentSessionStore.TryGetFlag(flagId, out var value) && value;
        }

        private bool TryResolveVariableTruth(string variableId)
        {
            // A missing variable counts as false; an existing one goes through the value's own
            // ToBoolean.
            return _currentSessionStore.TryGetVariable(variableId, out var value) && value.ToBoolean();
        }

        /// <summary>
        /// Opens a block that is active, and marked taken, only when the condition holds. The
        /// condition is evaluated even inside an inactive outer block, but IsCurrentBranchActive
        /// still checks every level.
        /// </summary>
        private bool TryHandleIf(ScriptCommandRequest request)
        {
            var expression = request.JoinWords(1, ",");
            var result = EvaluateCondition(expression);
            ModernDebugTrace.Log("Domain", "if: expr='" + expression + "' -> " + result);
            _conditionalStates.Push(new ConditionalBranchState(result, result));
            return true;
        }

        private bool TryHandleElseIf(ScriptCommandRequest request)
        {
            if (_conditionalStates.Count == 0)
            {
                ModernDebugTrace.Warning("Domain", "elseif rejected: conditional stack is empty.");
                return false;
            }

            // The previous branch entry is replaced, not stacked, so depth stays the same across
            // elseif.
            var current = _conditionalStates.Pop();
            // Once an earlier branch has run, later elseif branches stay inactive without
            // evaluating their conditions. Trace: a false if pushes (taken false, active false), a
            // true elseif replaces it with (true, true), and a following else replaces that with
            // (true, false).
            if (current.HasTakenBranch)
            {
                _conditionalStates.Push(new ConditionalBranchState(true, false));
                return true;
            }

            var expression = request.JoinWords(1, ",");
            var result = EvaluateCondition(expression);
            ModernDebugTrace.Log("Domain", "elseif: expr='" + expression + "' -> " + result);
            _conditionalStates.Push(new ConditionalBranchState(result, result));
            return true;
        }

        private bool TryHandleElse()
        {
            if (_conditionalStates.Count == 0)
            {
                ModernDebugTrace.Warning("Domain", "else rejected: conditional stack is empty.");
                return false;
            }

            // else is active only when no earlier branch in the chain was taken, and it marks the
            // chain taken so any later elseif stays inactive.
            var current = _conditionalStates.Pop();
            var currentActive = !current.HasTakenBranch;
            ModernDebugTrace.Log("Domain", "else: currentActive=" + currentActive);
            _conditionalStates.Push(new ConditionalBranchState(true, currentActive));
            return true;
        }

        private bool TryHandleIfEnd()
        {
            // The guard keeps Stack.Pop from throwing on an empty stack when ifend has no matching
            // if.
            if (_conditionalStates.Count == 0)
            {
                ModernDebugTrace.Warning("Domain", "ifend rejected: conditional stack is empty.");
                return false;
            }

            ModernDebugTrace.Log("Domain", "ifend processed.");
            _conditionalStates.Pop();
            return true;
        }

        /// <summary>
        /// The order of checks sets precedence: OR is split first and binds loosest, then AND, then
        /// NOT, then comparisons. So a AND b OR c splits at OR into (a AND b) and c, and NOT a AND
        /// b becomes (NOT a) AND b. Splitting at the first top-level match and recursing on the
        /// right handles chains like a OR b OR c.
        /// </summary>
        private bool EvaluateBooleanExpression(string expression)
        {
            // Outer parentheses are removed first so (x OR y) is split rather than passed whole to
            // the comparison step.
            var normalized = TrimOuterParentheses(expression.Trim());
            if (TrySplitTopLevel(normalized, "OR", out var leftOr, out var rightOr))
            {
                return EvaluateBooleanExpression(leftOr) || EvaluateBooleanExpression(rightOr);
            }

            if (TrySplitTopLevel(normalized, "AND", out var leftAnd, out var rightAnd))
            {
                return EvaluateBooleanExpression(leftAnd) && EvaluateBooleanExpression(rightAnd);
            }

            if (StartsWithKeyword(normalized, "NOT"))
            {
                // Substring(3) skips the three letters of NOT; StartsWithKeyword has already
                // confirmed that a space, ( or the end follows.
                return !EvaluateBooleanExpression(normalized.Substring(3).Trim());
            }

            if (TryEvaluateComparison(normalized, out var comparisonResult))
            {
                return comparisonResult;
            }

            // Text with no boolean or comparison operator is a plain value whose truthiness
            // decides, so a lone v[...] reference works as a condition.
            return EvaluateValue(normalized).ToBoolean();
        }

        private bool TryEvaluateComparison(string expression, out bool result)
        {
            // Two-character operators are tried before < and >, so a <= b splits at <= instead of
            // at < with =b left over. Only the first operator found at top level is used, and both
            // sides are evaluated as values.
            string[] operators = { "==", "!=", "<=", ">=", "<", ">" };
            for (int i = 0; i < operators.Length; i++)
            {
                string leftText;
                string rightText;
                if (!TrySplitTopLevel(expression, operators[i], out leftText, out rightText))
                {
                    continue;
                }

                var left = EvaluateValue(leftText);
                var right = EvaluateValue(rightText);
                result = CompareValues(left, right, operators[i]);
                return true;
            }

            result = false;
            return false;
        }

        private static bool CompareValues(SessionVariableValue left, SessionVariableValue right, string op)
        {
            // Comparison is numeric whenever neither side is a String value; equality allows a
            // difference below 0.0001, so 0.1 + 0.2 == 0.3 holds.
            if (left.Type != SessionVariableType.String && right.Type != SessionVariableType.String)
            {
                var l = left.ToDouble();
                var r = right.ToDouble();
                switch (op)
                {
                    case "==": return Math.Abs(l - r) < 0.0001d;
                    case "!=": return Math.Abs(l - r) >= 0.0001d;
                    case "<=": return l <= r;
                    case ">=": return l >= r;
                    case "<": return l < r;
                    case ">": return l > r;
                    default: return false;
                }
            }

            // If either side is a String, both are compared as invariant text in ordinal order, so
            // case matters and B sorts before a.
            var leftText = left.ToInvariantString();
            var rightText = right.ToInvariantString();
            var compare = StringComparer.Ordinal.Compare(leftText, rightText);
            switch (op)
            {
                case "==": return compare == 0;
                case "!=": return compare != 0;
                case "<=": return compare <= 0;
                case ">=": return compare >= 0;
                case "<": return compare < 0;
                case ">": return compare > 0;
                default: return false;
            }
        }

        /// <summary>
        /// ParseAdditive handles + and -, ParseMultiplicative * and /, ParseUnary signs, and
        /// ParsePrimary parentheses and operands, all sharing one index into the string. For 2 + 3
        /// * 4, ParseAdditive reads 2, sees +, and ParseMultiplicative computes 3 * 4 = 12 before
        /// the addition, giving 14.
        /// </summary>
        private double EvaluateArithmeticExpression(string expression)
        {
            var index = 0;
            return ParseAdditive(expression, ref index);
        }

        /// <summary>
        /// Loops left to right so 10 - 3 - 2 is (10 - 3) - 2 = 5, and stops at any other character,
        /// such as a closing parenthesis that ParsePrimary consumes.
        /// </summary>
        private double ParseAdditive(string expression, ref int index)
        {
            var value = ParseMultiplicative(expression, ref index);
            while (true)
            {
                SkipWhitespace(expression, ref index);
                if (index >= expression.Length)
                {
                    return value;
                }

                var op = expression[index];
                if (op != '+' && op != '-')
                {
                    return value;
                }

                index++;
                var rhs = ParseMultiplicative(expression, ref index);
                value = op == '+' ? value + rhs : value - rhs;
            }
        }

        private double ParseMultiplicative(string expression, ref int index)
        {
            var value = ParseUnary(expression, ref index);
            while (true)
            {
                SkipWhitespace(expression, ref index);
                if (index >= expression.Length)
                {
                    return value;
                }

                var op = expression[index];
                if (op != '*' && op != '/')
                {
                    return value;
                }

                index++;
                var rhs = ParseUnary(expression, ref index);
                if (op == '*')
                {
                    value *= rhs;
                }
                else
                {
                    // A divisor within 0.0001 of zero makes the quotient 0 instead of infinity or
                    // NaN, so 5 / 0 evaluates to 0.
                    value = Math.Abs(rhs) < 0.0001d ? 0d : value / rhs;
                }
            }
        }

        /// <summary>
        /// Leading signs nest, so --3 is 3 and -(2 + 1) is -3.
        /// </summary>
        private double ParseUnary(string expression, ref int index)
        {
            SkipWhitespace(expression, ref index);
            if (index < expression.Length && expression[index] == '-')
            {
                index++;
                return -ParseUnary(expression, ref index);
            }

            if (index < expression.Length && expression[index] == '+')
            {
                index++;
                return ParseUnary(expression, ref index);
            }

            return ParsePrimary(expression, ref index);
        }

        private double ParsePrimary(string expression, ref int index)
        {
            SkipWhitespace(expression, ref index);
            if (index < expression.Length && expression[index] == '(')
            {
                index++;
                var value = ParseAdditive(expression, ref index);
                SkipWhitespace(expression, ref index);
                if (index < expression.Length && expression[index] == ')')
                {
                    index++;
                }
                return value;
            }

            var token = ReadScalarToken(expression, ref index);
            return EvaluateValue(token).ToDouble();
        }

        private static void SkipWhitespace(string expression, ref int index)
        {
            while (index < expression.Length && char.IsWhiteSpace(expression[index]))
            {
                index++;
            }
        }

        /// <summary>
        /// Reads up to the next top-level + - * / or ), counting square brackets so operators
        /// inside v[...] stay part of the token; ( is not a stop character.
        /// </summary>
        private static string ReadScalarToken(string expression, ref int index)
        {
            SkipWhitespace(expression, ref index);
            var buffer = new StringBuilder();
            var bracketDepth = 0;

            while (index < expression.Length)
            {
                var ch = expression[index];
                if (ch == '[')
                {
                    bracketDepth++;
                }
                else if (ch == ']')
                {
                    bracketDepth--;
                }
                else if (bracketDepth == 0)
                {
                    if (ch == '+' || ch == '-' || ch == '*' || ch == '/' || ch == ')')
                    {
                        break;
                    }
                }

                buffer.Append(ch);
                index++;
            }

            return buffer.ToString().Trim();
        }

        /// <summary>
        /// Tries reference, bool, int, float and then quoted text in that order, so 5 becomes an
        /// int, 5.0 a float and '5' a string. Returns false with Empty when none match, which
        /// leaves EvaluateValue to try arithmetic.
        /// </summary>
        private bool TryResolveValueToken(string token, out SessionVariableValue value)
        {
            var normalized = token.Trim();
            if (TryResolveVariableReference(normalized, out value))
            {
                return true;
            }

            if (bool.TryParse(normalized, out var boolValue))
            {
                value = new SessionVariableValue(boolValue);
                return true;
            }

            if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
            {
                value = new SessionVariableValue(intValue);
                return true;
            }

            if (float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var floatValue))
            {
                value = new SessionVariableValue(floatValue);
                return true;
            }

            if (IsQuoted(normalized))
            {
                value = new SessionVariableValue(Unquote(normalized));
                return true;
            }

            value = SessionVariableValue.Empty;
            return false;
        }

        /// <summary>
        /// v[id] succeeds only when the store has the variable. flag[id] becomes a bool value only
        /// when the flag exists; a missing flag is reported as unresolved rather than as false.
        /// </summary>
        private bool TryResolveVariableReference(string token, out SessionVariableValue value)
        {
            if (TryExtractBracketValue(token, "v[", out var variableId))
            {
                return _currentSessionStore.TryGetVariable(variableId, out value);
            }

            if (TryExtractBracketValue(token, "flag[", out var flagId))
            {
                var flag = false;
                if (_currentSessionStore.TryGetFlag(flagId, out flag))
                {
                    value = new SessionVariableValue(flag);
                    return true;
                }
            }

            value = SessionVariableValue.Empty;
            return false;
        }

        /// <summary>
        /// The prefix matches case-insensitively and the text must end in ], so V[ hp ] yields hp
        /// after trimming; empty brackets such as v[] are rejected.
        /// </summary>
        private static bool TryExtractBracketValue(string token, string prefix, out string inner)
        {
            if (token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && token.EndsWith("]", StringComparison.Ordinal))
            {
                inner = token.Substring(prefix.Length, token.Length - prefix.Length - 1).Trim();
                return inner.Length > 0;
            }

            inner = string.Empty;
            return false;
        }

        /// <summary>
        /// Compound operators produce a float from the doubles of both sides, even when both are
        /// ints; any other operand string, including =, returns the right side unchanged. Dividing
        /// by a value within 0.0001 of zero gives 0.
        /// </summary>
        private static SessionVariableValue ApplyAssignment(SessionVariableValue current, SessionVariableValue right, string operand)
        {
            switch (operand)
            {
                case "+=":
                    return new SessionVariableValue((float)(current.ToDouble() + right.ToDouble()));
                case "-=":
                    return new SessionVariableValue((float)(current.ToDouble() - right.ToDouble()));
                case "*=":
                    return new SessionVariableValue((float)(current.ToDouble() * right.ToDouble()));
                case "/=":
                    return new SessionVariableValue(Math.Abs(right.ToDouble()) < 0.0001d ? 0f : (float)(current.ToDouble() / right.ToDouble()));
                default:
                    return right;
            }
        }

        /// <summary>
        /// int uses Math.Round, whose default midpoint rule rounds to even, so 2.5 becomes 2 and
        /// 3.5 becomes 4. Matching ignores case and surrounding spaces, and unrecognised type names
        /// return the value unchanged.
        /// </summary>
        private static SessionVariableValue CoerceType(SessionVariableValue value, string typeToken)
        {
            switch (typeToken.Trim().ToLowerInvariant())
            {
                case "bool":
                case "boolean":
                    return new SessionVariableValue(value.ToBoolean());

                case "int":
                    return new SessionVariableValue((int)Math.Round(value.ToDouble()));

                case "float":
                case "number":
                    return new SessionVariableValue((float)value.ToDouble());

                case "string":
                    return new SessionVariableValue(value.ToInvariantString());

                default:
                    return value;
            }
        }

        /// <summary>
        /// Any + - * or / anywhere counts, including inside brackets or words; only text that did
        /// not resolve as a literal or existing reference reaches this check.
        /// </summary>
        private static bool ContainsArithmeticOperator(string expression)
        {
            for (var i = 0; i < expression.Length; i++)
            {
                var ch = expression[i];
                if (ch == '+' || ch == '-' || ch == '*' || ch == '/')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Strips wrapping pairs one layer at a time, so ((a)) becomes a, but (a) AND (b) stays
        /// whole because its first pair closes before the end.
        /// </summary>
        private static string TrimOuterParentheses(string expression)
        {
            var normalized = expression;
            while (normalized.Length >= 2 && normalized[0] == '(' && normalized[normalized.Length - 1] == ')' && IsWrappedBySinglePair(normalized))
            {
                normalized = normalized.Substring(1, normalized.Length - 2).Trim();
            }
            return normalized;
        }

        /// <summary>
        /// Returns false as soon as depth returns to zero before the last character, meaning the
        /// opening ( closes early.
        /// </summary>
        private static bool IsWrappedBySinglePair(string expression)
        {
            var depth = 0;
            for (var i = 0; i < expression.Length; i++)
            {
                var ch = expression[i];
                if (ch == '(')
                {
                    depth++;
                }
                else if (ch == ')')
                {
                    depth--;
                    if (depth == 0 && i < expression.Length - 1)
                    {
                        return false;
                    }
                }
            }

            return depth == 0;
        }

        /// <summary>
        /// Scans left to right tracking parenthesis depth and splits at the first match at depth
        /// zero, so operators inside parentheses are never split on. Both sides are trimmed, and
        /// the right side keeps any later operators for the caller to split again.
        /// </summary>
        private static bool TrySplitTopLevel(string expression, string operatorToken, out string left, out string right)
        {
            var depth = 0;
            for (var i = 0; i <= expression.Length - operatorToken.Length; i++)
            {
                var ch = expression[i];
                if (ch == '(')
                {
                    depth++;
                    continue;
                }

                if (ch == ')')
                {
                    depth--;
                    continue;
                }

                if (depth != 0)
                {
                    continue;
                }

                if (!MatchesOperator(expression, i, operatorToken))
                {
                    continue;
                }

                left = expression.Substring(0, i).Trim();
                right = expression.Substring(i + operatorToken.Length).Trim();
                return true;
            }

            left = string.Empty;
            right = string.Empty;
            return false;
        }

        private static bool MatchesOperator(string expression, int index, string operatorToken)
        {
            if (index < 0 || index + operatorToken.Length > expression.Length)
            {
                return false;
            }

            if (!string.Equals(expression.Substring(index, operatorToken.Length), operatorToken, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Word operators such as OR need a string edge or a non-alphanumeric character on both
            // sides, so the or inside v[score] does not split. Matching ignores case, so a
            // lowercase or also counts, while symbol operators match anywhere.
            if (char.IsLetter(operatorToken[0]))
            {
                var leftBoundary = index == 0 || !char.IsLetterOrDigit(expression[index - 1]);
                var rightBoundary = index + operatorToken.Length >= expression.Length || !char.IsLetterOrDigit(expression[index + operatorToken.Length]);
                return leftBoundary && rightBoundary;
            }

            return true;
        }

        /// <summary>
        /// Requires whitespace, ( or the end after the keyword, so NOT x and NOT(x) count but NOTE
        /// does not.
        /// </summary>
        private static bool StartsWithKeyword(string text, string keyword)
        {
            if (!text.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return text.Length == keyword.Length || char.IsWhiteSpace(text[keyword.Length]) || text[keyword.Length] == '(';
        }

        /// <summary>
        /// Both ends must carry the same quote character and the text must be at least two
        /// characters long, so a lone quote is not treated as quoted.
        /// </summary>
        private static bool IsQuoted(string text)
        {
            return text.Length >= 2 &&
                   ((text[0] == '\"' && text[text.Length - 1] == '\"') ||
                    (text[0] == '\'' && text[text.Length - 1] == '\''));
        }

        private static string Unquote(string text)
        {
            return IsQuoted(text) ? text.Substring(1, text.Length - 2) : text;
        }

        /// <summary>
        /// HasTakenBranch records whether any branch in the current if chain has run;
        /// IsCurrentBranchActive records whether lines in the branch now open should run.
        /// </summary>
        private readonly struct ConditionalBranchState
        {
            public ConditionalBranchState(bool hasTakenBranch, bool isCurrentBranchActive)
            {
                HasTakenBranch = hasTakenBranch;
                IsCurrentBranchActive = isCurrentBranchActive;
            }

            public bool HasTakenBranch { get; }
            public bool IsCurrentBranchActive { get; }
        }
    }

    /// <summary>
    /// Captures only the last evaluated rule id; the branch stack and registered delegates are not
    /// part of it.
    /// </summary>
    public readonly struct DomainRuleEvaluatorSnapshot
    {
        public DomainRuleEvaluatorSnapshot(string lastEvaluatedRuleId)
        {
            LastEvaluatedRuleId = lastEvaluatedRuleId ?? string.Empty;
        }

        public string LastEvaluatedRuleId { get; }

        public string GetSummary()
        {
            return "lastRuleId=" + LastEvaluatedRuleId;
        }

        public override string ToString()
        {
            return GetSummary();
        }
    }
}
