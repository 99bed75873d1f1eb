/*
 * Stores named script variables with a type tag, and evaluates the two small expression languages
 * that scripts use. Arithmetic serves int and float assignments; conditions are comparisons joined
 * by AND, OR, NOT and parentheses. Both paths first replace v[name] references with the current
 * values as text. A condition goes through ProcessCompareExpression, which turns each comparison
 * into a letter T or F and each keyword into a symbol, and then through a recursive-descent parser
 * driven by the static cursor indexOfExpression. Arithmetic uses a second set of overloads with a
 * local ref cursor, and the static intFlag decides whether each step converts to int or to double.
 * Each assignment or load publishes the dictionary to the session store.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace NovelGame
{
    public class VariablesManager : MonoBehaviour
    {
        private const string TypeBool = "bool";
        private const string TypeInt = "int";
        private const string TypeFloat = "float";
        private const string TypeString = "string";
        /// <summary>
        /// Keyed by variable name. Start or LoadData replace the whole dictionary, and SaveData
        /// hands out this live object.
        /// </summary>
        private Dictionary<string, VariableEntry> variables;
        /// <summary>
        /// Matches v followed by a bracketed run of word characters: "v[hp]" captures "hp".
        /// </summary>
        private static readonly Regex VariableReferenceRegex = new Regex(@"v\[(\w+)\]");
        /// <summary>
        /// Accepts text made only of digits, spaces, dots, + - * / % and parentheses, with at least
        /// one digit, such as "3 + 4*2" or "(1.5)". It is used only to infer a type.
        /// </summary>
        private static readonly Regex ArithmeticRegex = new Regex(@"^[\d\s.+\-*/%()]*\d[\d\s.+\-*/%()]*$");
        /// <summary>
        /// The lazy first group stops at the first position where an operator fits, and
        /// two-character operators are tried before single ones there: "a &lt;= 3" gives "a",
        /// "&lt;=", "3".
        /// </summary>
        private static readonly Regex ComparisonRegex =
            new Regex(@"^\s*(.+?)\s*(==|!=|<=|>=|<|>)\s*(.+?)\s*$");
        /// <summary>
        /// Cursor for the boolean parser. Being static, it is shared by every instance, and
        /// EvaluateExpression resets it to 0 for each call.
        /// </summary>
        private static int indexOfExpression;
        /// <summary>
        /// Set by SetVariable before any arithmetic. True makes every parse and operation use
        /// Convert.ToInt32, and false uses doubles. A direct call to EvaluateArithmeticExpression
        /// uses whatever value was set last.
        /// </summary>
        private static bool intFlag;
        void Awake()
        {
            // Starts empty; Start may then swap in the session store's dictionary.
            variables = new Dictionary<string, VariableEntry>();
            indexOfExpression = 0;
            intFlag = true;
        }

        private void Start()
        {
            // Adopts the stored dictionary even when it is empty, then republishes it. A null
            // request or a null dictionary keeps the empty one from Awake.
            CurrentSessionStore.VariablesStateRequest request = CurrentSessionStore.Instance.CreateVariablesStateRequest();
            if (request != null && request.Variables != null)
            {
                variables = request.Variables;
                PublishCurrentVariables();
            }
        }
        public Dictionary<string, VariableEntry> SaveData()
        {
            return variables;
        }
        public void LoadData(Dictionary<string, VariableEntry> loadVar)
        {
            // Keeps the caller's dictionary by reference; a null argument is stored as given.
            variables = loadVar;
            PublishCurrentVariables();
        }
        public void LoadData(CurrentSessionStore.VariablesStateRequest request)
        {
            if (request == null)
            {
                return;
            }

            LoadData(request.Variables);
        }
        /// <summary>
        /// 値から型を推測する
        /// </summary>
        private string InferTypeFromValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return TypeString;

            value = value.Trim();

            // bool型の判定
            string lowerValue = value.ToLower();
            if (lowerValue == "true" || lowerValue == "false")
                return TypeBool;

            // 数値の判定（数値だけの四則演算式も数値とする）
            if (IsNumeric(value) || ArithmeticRegex.IsMatch(value))
            {
                // 小数点を含む場合はfloat型
                if (value.Contains(".") || value.Contains(","))
                    return TypeFloat;
                else
                    return TypeInt;
            }

            // それ以外はstring型
            return TypeString;
        }

        /// <summary>
        /// 数値かどうかを判定する
        /// </summary>
        private bool IsNumeric(string value)
        {
            // Either parse succeeding counts as numeric.
            return int.TryParse(value, out _) || float.TryParse(value, out _);
        }

        /// <summary>
        /// 変数を設定する（型自動推測版）
        /// </summary>
        public void SetVariable(string varName, string operand, string expression)
        {
            // 式から型を推測する前に、式内の変数を置換
            string expressionWithValues = ReplaceVariablesInExpression(expression);

            // 型を推測
            string detectedType = InferTypeFromValue(expressionWithValues);

            // 推測した型でSetVariableを呼び出す
            SetVariable(varName, operand, expression, detectedType);
        }

        /// <summary>
        /// 変数を設定する（型指定版）
        /// typeName: 型名 "bool", "int", "float", "string" または "auto"
        /// </summary>
        public void SetVariable(string varName, string operand, string expression, string typeName)
        {
            // typeNameが指定されていない場合は自動推測
            if (string.IsNullOrEmpty(typeName) || typeName.ToLower() == "auto")
            {
                // The guessed type is never empty or "auto", so this call does not come back here.
                SetVariable(varName, operand, expression);
                return;
            }

            // bool型の場合
            if (typeName == TypeBool || typeName == "boolean")
            {
                // The operand is ignored, and the condition's result is stored: "v[hp] > 5" with
                // hp = 10 stores true.
                bool result = EvaluateExpression(expression);
                variables[varName] = new VariableEntry(result, TypeBool);
            }
            // 数値型の場合
            else if (typeName == TypeInt || typeName == TypeFloat || typeName == "number")
            {
                if (typeName == TypeInt)
                {
                    // intFlag has to be set before evaluating, because the arithmetic parser reads
                    // it at every step.
                    intFlag = true;
                    // Compound operands read the current value through GetVariable. An unset name
                    // gives null, which Convert.ToInt32 turns into 0, so "+=" with 3 on a new name
                    // stores 3. Any other operand string, including "=", plain-assigns. Integer
                    // "/=" with a zero divisor throws DivideByZeroException.
                    int result = System.Convert.ToInt32(EvaluateArithmeticExpression(expression));
                    if (operand == "+=")
                        variables[varName] = new VariableEntry(System.Convert.ToInt32(GetVariable(varName)) + result, TypeInt);
                    else if (operand == "-=")
                        variables[varName] = new VariableEntry(System.Convert.ToInt32(GetVariable(varName)) - result, TypeInt);
                    else if (operand == "*=")
                        variables[varName] = new VariableEntry(System.Convert.ToInt32(GetVariable(varName)) * result, TypeInt);
                    else if (operand == "/=")
                        variables[varName] = new VariableEntry(System.Convert.ToInt32(GetVariable(varName)) / result, TypeInt);
                    else
                        variables[varName] = new VariableEntry(result, TypeInt);
                }
                else
                {
                    intFlag = false;
                    // The value is evaluated as a double and narrowed to float. An unset current
                    // value converts to 0, and dividing by zero gives infinity rather than
                    // throwing.
                    float result = (float)System.Convert.ToDouble(EvaluateArithmeticExpression(expression));
                    if (operand == "+=")
                        variables[varName] = new VariableEntry((float)System.Convert.ToDouble(GetVariable(varName)) + result, TypeFloat);
                    else if (operand == "-=")
                        variables[varName] = new VariableEntry((float)System.Convert.ToDouble(GetVariable(varName)) - result, TypeFloat);
                    else if (operand == "*=")
                        variables[varName] = new VariableEntry((float)System.Convert.ToDouble(GetVariable(varName)) * result, TypeFloat);
                    else if (operand == "/=")
                    {
                        float value = (float)System.Convert.ToDouble(GetVariable(varName));
                        variables[varName] = new VariableEntry(value / result, TypeFloat);
                    }
                    else
                        variables[varName] = new VariableEntry(result, TypeFloat);
                }
            }
            // それ以外はstring型。
            else
            {
                // Stores the expression text as written, without v[...] substitution, and ignores
                // the operand.
                variables[varName] = new VariableEntry(expression, TypeString);
            }

            // The store receives the updated dictionary before VariableChanged is raised with the
            // new value.
            PublishCurrentVariables();
            GameEvents.Trigger.VariableChanged(varName, variables[varName].value);
        }
        private void PublishCurrentVariables()
        {
            CurrentSessionStore.Instance.ApplyVariablesState(
                new CurrentSessionStore.VariablesState
                {
                    Variables = variables
                });
        }
        /// <summary>
        /// 指定キーの変数の値を取得
        /// </summary>
        /// <param name="variableName">変数名</param>
        /// <returns>格納値（存在しない場合はnull）</returns>
        public object GetVariable(string variableName)
        {
            // A missing name returns null. The methods in this class treat that as leaving a
            // reference unreplaced, or, through Convert, as zero.
            if (variables.TryGetValue(variableName, out VariableEntry entry))
            {
                return entry.value;
            }
            return null;
        }

        /// <summary>
        /// 文字列内の変数references "v['variableName']" を変数の値に置換します。
        /// </summary>
        public string ReplaceVariablesInExpression(string expression)
        {
            // Blank input returns an empty string. Each match is replaced by the value's
            // ToString(), and unknown names stay as written, so "v[x]+1" is unchanged while x is
            // unset. A bool value is inserted as "True" or "False".
            if (string.IsNullOrWhiteSpace(expression))
            {
                return string.Empty;
            }

            foreach (Match match in VariableReferenceRegex.Matches(expression))
            {
                string variableName = match.Groups[1].Value;
                // 変数が辞書にあれば値に置換、なければそのまま
                object value = GetVariable(variableName);
                if (value != null)
                {
                    // Replace swaps every occurrence of the matched text at once, so a repeated
                    // reference is fully handled on its first match.
                    expression = expression.Replace(match.Value, value.ToString());
                }
            }
            return expression;
        }


        // 文字列を大きい単位で計算して、ParseTermで項を単位で分解して、その後項内を計算する
        public bool EvaluateExpression(string s)
        {
            // Comparisons and keywords first become a compact string such as "T&!(F|T)". Spaces
            // are then removed, and the parser reads the string from cursor 0. Blank input, an
            // empty compacted string and leftover characters after parsing all yield false.
            // Example: "v[hp] > 5 AND NOT false" with hp = 10 becomes "T&!F", which returns true.
            if (string.IsNullOrWhiteSpace(s))
            {
                Debug.LogWarning("[VariablesManager] Empty condition was treated as false.");
                return false;
            }

            indexOfExpression = 0;
            s = ProcessCompareExpression(s).Replace(" ", ""); // スペースの除去

            if (string.IsNullOrWhiteSpace(s))
            {
                Debug.LogWarning("[VariablesManager] Condition result became empty after preprocessing, so it was treated as false.");
                return false;
            }

            bool result = ParseExpression(s);
            if (indexOfExpression != s.Length)
            {
                Debug.LogError($"[VariablesManager] Invalid expression tail: {s.Substring(indexOfExpression)}");
                return false;
            }
            return result;
        }

        /// <summary>
        /// The OR level: '|' binds looser than '&amp;', so "T|F&amp;F" reads as T|(F&amp;F), which
        /// is true. Both sides are always parsed with no short-circuit, so the cursor passes over
        /// every token.
        /// </summary>
        private bool ParseExpression(string s)
        {
            bool result = ParseTerm(s);

            while (indexOfExpression < s.Length && s[indexOfExpression] == '|')
            {
                indexOfExpression++;
                bool term = ParseTerm(s); // または 論理式の後の項をすべて計算し、計算結果を変数に収納します。
                result |= term;
            }

            return result;
        }

        /// <summary>
        /// The AND level: a run such as "T&amp;T&amp;F" folds left to right and gives false.
        /// </summary>
        private bool ParseTerm(string s)
        {
            bool result = ParseFactor(s);

            while (indexOfExpression < s.Length && s[indexOfExpression] == '&')
            {
                indexOfExpression++;
                bool factor =ParseFactor(s); // かつ または () または 単独の変数の値
                result &= factor;
            }

            return result;
        }

        // 文字列一単位に括弧がついていた場合、その中も計算を行います。
        // 様々な条件で計算を行い項に纏めます
        private bool ParseFactor(string s)
        {
            if (indexOfExpression >= s.Length)
            {
                Debug.LogError("[VariablesManager] Unexpected end of expression.");
                return false;
            }

            if (s[indexOfExpression] == '!')
            {
                indexOfExpression++;
                return !ParseFactor(s);
            }
            if (s[indexOfExpression] == '(')
            {
                indexOfExpression++;
                bool subExpression = ParseExpression(s);

                if (indexOfExpression >= s.Length || s[indexOfExpression] != ')')
                {
                    Debug.LogError("[VariablesManager] Missing closing parenthesis.");
                    return false;
                }

                indexOfExpression++;
                return subExpression;
            }

            return ParseVariable(s);
        }

        // ブール値の文字列に変換して返します。
        private bool ParseVariable(string s)
        {
            // Consumes exactly one character: T or t gives true, F or f gives false, and anything
            // else logs and gives false after stepping past it.
            char currentChar = s[indexOfExpression];
            indexOfExpression++;

            if (currentChar == 'T' || currentChar == 't')
            {
                return true;
            }
            else if (currentChar == 'F' || currentChar == 'f')
            {
                return false;
            }

            Debug.LogError($"[VariablesManager] Invalid boolean token: {currentChar}");
            return false;
        }

        private string ProcessCompareExpression(string expression)
        {
            // Blank input yields an empty string, which EvaluateExpression then treats as false.
            if (string.IsNullOrWhiteSpace(expression))
            {
                return string.Empty;
            }

            // The capture group makes Regex.Split keep the keywords and brackets as parts of their
            // own. Text between them must then be a complete comparison. A true or false next to a
            // comparison operator is an operand of that comparison and stays in its piece.
            string pattern = @"(\bNOT\b|\bAND\b|\bOR\b|\(|\)|(?<![=!<>]\s*)\b(?:true|false)\b(?!\s*[=!<>]))";
            string[] parts = Regex.Split(expression, pattern, RegexOptions.IgnoreCase);

            // Each piece is translated and the results are joined, with whitespace-only pieces
            // dropped. Example: "(a == 1) OR b != 2" splits into "(", "a == 1", ")", " ", "OR", "
            // b != 2" and, with a = 1 and b = 2, yields "(T)|F".
            string result = "";
            foreach (string part in parts)
            {
                if (!string.IsNullOrWhiteSpace(part))
                {
                    result += EvaluateCompareExpression(part);
                }
            }
            return result;
        }

        /// <summary>
        /// 文字列の判定を行います。
        /// </summary>
        /// <param name="expression">文字列</param>
        private string EvaluateCompareExpression(string expression)
        {
            // Substitution happens before the keyword checks, so a lone v[flag] holding a bool
            // becomes "True" or "False" and maps to T or F.
            expression = ReplaceVariablesInExpression(expression).Trim();


            if (expression == "(" || expression == ")") { return expression; }
            if (expression.ToLower() == "true") { return "T"; }
            if (expression.ToLower() == "false") { return "F"; }
            if (string.Equals(expression, "NOT", System.StringComparison.OrdinalIgnoreCase)) { return "!"; }
            if (string.Equals(expression, "AND", System.StringComparison.OrdinalIgnoreCase)) { return "&"; }
            if (string.Equals(expression, "OR", System.StringComparison.OrdinalIgnoreCase)) { return "|"; }
            if (expression == " " || string.IsNullOrWhiteSpace(expression)) { return ""; };


            // 正規表現を使って比較演算子を解析する
            Match match = ComparisonRegex.Match(expression);

            // A piece with no comparison operator logs and adds nothing, which can leave the
            // compact string malformed for the parser.
            if (!match.Success)
            {
                Debug.LogError("Invalid expression format: " + expression);
                return "";
            }

            // 比較対象の文字列を取得
            string leftOperand = match.Groups[1].Value.Trim();// 左側オペランド
            string operatorSymbol = match.Groups[2].Value.Trim(); // 演算子
            string rightOperand = match.Groups[3].Value.Trim();  // 右側オペランド

            // 比較対象の値を取得（数値型は数値、文字型は文字）
            object leftValue = leftOperand;
            object rightValue = rightOperand;

            // Each side becomes a double when it parses as one, so "10" and "10.0" compare equal
            // as numbers. Otherwise it stays a string, and == compares the text exactly.
            if (double.TryParse(leftOperand, out double leftNum))
            {
                leftValue = leftNum;
            }
            if (double.TryParse(rightOperand, out double rightNum))
            {
                rightValue = rightNum;
            }
            // Booleans compare by value, so a bool variable substituted as "True" equals "true".
            if (bool.TryParse(leftOperand, out bool leftBool) && bool.TryParse(rightOperand, out bool rightBool))
            {
                leftValue = leftBool;
                rightValue = rightBool;
            }

            // An order between a number and text, such as a never-set variable, is false, as == is.
            if (operatorSymbol != "==" && operatorSymbol != "!=" && leftValue.GetType() != rightValue.GetType())
            {
                Debug.LogError("Cannot order values of different types: " + expression);
                return "F";
            }

            // 演算子に基づいて比較
            switch (operatorSymbol)
            {
                // Equals on boxed values also requires equal types, so a number against text is
                // never equal: "5 == abc" gives F, and "5 != abc" gives T.
                case "==":
                    return leftValue.Equals(rightValue) ? "T" : "F"; ;
                case "!=":
                    return leftValue.Equals(rightValue) ? "F" : "T";
                case "<":
                    // Comparer.Default orders doubles numerically, strings by the current
                    // culture's comparison, and bools with false before true.
                    return System.Collections.Comparer.Default.Compare(leftValue, rightValue) < 0 ? "T" : "F";
                case "<=":
                    return System.Collections.Comparer.Default.Compare(leftValue, rightValue) <= 0 ? "T" : "F";
                case ">":
                    return System.Collections.Comparer.Default.Compare(leftValue, rightValue) > 0 ? "T" : "F";
                case ">=":
                    return System.Collections.Comparer.Default.Compare(leftValue, rightValue) >= 0 ? "T" : "F";
                default:
                    Debug.LogError("Invalid comparison operator: " + operatorSymbol);
                    return "";
            }
        }

        /// <summary>
        /// 四則演算の計算式の文字列を解析して、int型またはfloat型に変換して数で結果を返します。
        /// </summary>
        public object EvaluateArithmeticExpression(string s)
        {
            // This local cursor shadows the static field and is passed by ref through the
            // overloads below. * / % bind tighter than + -, and each level runs left to right.
            // With intFlag true "7/2+1" gives 4, and with it false it gives 4.5. An empty or
            // non-numeric expression throws from ParseFactor.
            int indexOfExpression = 0;
            s = ReplaceVariablesInExpression(s).Replace(" ", ""); // スペースの除去

            return ParseExpression(s, ref indexOfExpression);
        }

        private object ParseExpression(string s, ref int indexOfExpression)
        { 
            return ParseAdditionSubtraction(s, ref indexOfExpression);
        }
        /// <summary>
        /// Adds or subtracts terms from left to right, so "8-3-2" is (8-3)-2 = 3.
        /// </summary>
        private object ParseAdditionSubtraction(string s, ref int indexOfExpression)
        {
            object result = ParseMultiplicationDivisionModulo(s, ref indexOfExpression);

            //　加算か減算の時
            while (indexOfExpression < s.Length && 
                (s[indexOfExpression] == '+' || s[indexOfExpression] == '-'))
            {
                char op = s[indexOfExpression];
                indexOfExpression += 1;
                object nextTerm = ParseMultiplicationDivisionModulo(s, ref indexOfExpression);

                if (op == '+')
                    result = intFlag ?
                        System.Convert.ToInt32(result) + System.Convert.ToInt32(nextTerm) :
                        System.Convert.ToDouble(result)+ System.Convert.ToDouble(nextTerm);
                else
                    result = intFlag ? 
                        System.Convert.ToInt32(result) - System.Convert.ToInt32(nextTerm) : 
                        System.Convert.ToDouble(result) - System.Convert.ToDouble(nextTerm);
            }
            return result;
        }


        /// <summary>
        /// In int mode '/' truncates toward zero and '%' keeps the dividend's sign, and a zero
        /// divisor throws; in double mode it gives infinity or NaN instead.
        /// </summary>
        private object ParseMultiplicationDivisionModulo(string s, ref int indexOfExpression)
        {// 項を加減算で区切る

            object result = ParseFactor(s, ref indexOfExpression);

            // 除算か乗算の時
            while (indexOfExpression < s.Length && 
                (s[indexOfExpression] == '*' || s[indexOfExpression] == '/' 
                || s[indexOfExpression] == '%'))
            {
                char op = s[indexOfExpression];
                indexOfExpression = indexOfExpression + 1;
                object factor = ParseFactor(s, ref indexOfExpression);
                if (op == '*')
                    result = intFlag ?
                        System.Convert.ToInt32(result) * System.Convert.ToInt32(factor) :
                        System.Convert.ToDouble(result) * System.Convert.ToDouble(factor);
                else if (op == '/')
                    result = intFlag ?
                        result = System.Convert.ToInt32(result) / System.Convert.ToInt32(factor) :
                        result = System.Convert.ToDouble(result) / System.Convert.ToDouble(factor);
                else if (op == '%')
                    result = intFlag ?
                        result = System.Convert.ToInt32(result) % System.Convert.ToInt32(factor) :
                        result = System.Convert.ToDouble(result) % System.Convert.ToDouble(factor);

            }
            return result;
        }

        private object ParseFactor(string s, ref int indexOfExpression)
        {// 項を掛け算、割り算で区切る。もし () が含まれていたら、その中を計算する。

            // Handles unary minus by recursion, so "--3" is 3 and "-(2+1)" is -3. A '-' that is
            // the last character is not taken as a sign and reaches the exception below.
            if (char.IsDigit(s[indexOfExpression]) || 
                (s[indexOfExpression] == '-' && indexOfExpression + 1 < s.Length) ||
                s[indexOfExpression] == '.')
            {
                if (s[indexOfExpression] == '-')
                {
                    indexOfExpression += 1;
                    return intFlag ? -System.Convert.ToInt32(ParseFactor(s,ref indexOfExpression)) :
                        -System.Convert.ToDouble(ParseFactor(s, ref indexOfExpression));
                }
                else
                {
                    return ParseNumber(s, ref indexOfExpression);
                }
            }
            else if (s[indexOfExpression] == '(')
            {
                // Parses a full nested expression, then steps over one character as the closing
                // bracket.
                indexOfExpression += 1;
                object result = ParseExpression(s, ref indexOfExpression);
                indexOfExpression += 1;
                return result;
            }

            // Any other character throws, including letters left over from an unknown v[...]
            // reference.
            throw new System.ArgumentException("Unexpected character: " + s[indexOfExpression]);

        }

        private object ParseNumber(string s, ref int indexOfExpression)
        {
            string result = "";
            // Collects digits and dots: "12" gives 12 in either mode, while "2.5" throws a
            // FormatException from Convert.ToInt32 in int mode.
            while (indexOfExpression < s.Length && 
                (char.IsDigit(s[indexOfExpression]) || s[indexOfExpression]=='.'))
            {
                result += s[indexOfExpression].ToString();
                indexOfExpression = indexOfExpression + 1;
            }
            return intFlag ? System.Convert.ToInt32(result) : System.Convert.ToDouble(result);
        }
    }
}
