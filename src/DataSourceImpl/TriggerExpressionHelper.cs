/*
 * Text utilities for trigger expressions: splitting an expression into variable names, renaming a
 * variable, and testing whether a variable occurs. They work on plain strings, using only operator
 * splitting and regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TALDAREN.Framework.DataPipline.DataSourceImpl
{
    public class TriggerExpressionHelper
    {
        /// <summary>
        /// 获取操作符
        /// </summary>
        /// <returns></returns>
        public static string[] GetOperator()
        {
            // Sorted longest first so that two-character operators such as >= and && come before
            // their one-character prefixes in the separator list.
            return new string[] { "+", "-", "*", "/", ">", ">=", "<", "<=", "==", "!=", "&&", "||", "!", "(", ")", ",", "." }
           .OrderByDescending(x => x.Length)
           .ToArray();
        }
        /// <summary>
        /// 从表达式取出标记字符串化
        /// </summary>
        /// <param name="expression">表达式</param>
        /// <returns></returns>
        public static string[] GetTagsFromExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return Array.Empty<string>();
            // Example: "a >= 10 && b.c == true" splits into a, 10, b, c and true; the boolean and
            // integer literals are then removed, leaving a, b and c.
            var strs = expression.Split(GetOperator(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            strs.RemoveAll(p => {
                var value = p.ToLower();
                return value == true.ToString().ToLower()
                    || value == false.ToString().ToLower()
                    || long.TryParse(p, out _);
            });
            return strs.Distinct().ToArray();
        }
        /// <summary>
        /// 替换公式中的变量
        /// </summary>
        /// <param name="formula">公式</param>
        /// <param name="oldVar">旧的变量名</param>
        /// <param name="newVar">新的变量名</param>
        /// <returns>替换后的公式</returns>
        public static string ReplaceVariables(string formula, string oldVar, string newVar)
        {
            // Check if the formula is null or empty
            if (string.IsNullOrEmpty(formula) || string.IsNullOrWhiteSpace(formula))
            {
                return formula;
            }
            if (string.IsNullOrWhiteSpace(oldVar))
            {
                throw new ArgumentException($"“{nameof(oldVar)}”不能为 null 或空白。", nameof(oldVar));
            }
            if (string.IsNullOrWhiteSpace(newVar))
            {
                throw new ArgumentException($"“{nameof(newVar)}”不能为 null 或空白。", nameof(newVar));
            }
            // Replace variables in the formula
            string pattern = @"""(?:\\.|[\s\S])*?""|'(?:\\.|[\s\S])*?'|`(?:\\.|[\s\S])*?`|\/\/(?:.)*|\/\*(?:[\s\S])*?\*\/|(?:\.\s*)?(?:[^`~!@#%^&*()\-=+[{}\];:'""\\|,<.>/?\s])+";
            // Matches are replaced from the highest index down, so the indices of earlier matches
            // stay valid after each length change.
            Regex.Matches(formula, pattern).Where(p => p.Value == oldVar).OrderByDescending(p => p.Index).ToList().ForEach(p =>
            {
                formula = formula.Remove(p.Index, p.Value.Length);
                formula = formula.Insert(p.Index, newVar);
            });
            return formula;
        }
        public static bool ContainsVariable(string formula, string varName)
        {
            if (string.IsNullOrWhiteSpace(formula))
                return false;
            if (string.IsNullOrWhiteSpace(varName))
                return false;
            // The lookarounds require that the name is not preceded by a quote, dot or word
            // character and not followed by a word character or dot, so it must stand alone.
            string pattern = $@"(?<!['"".\w]){EscapeSpecialCharacters(varName)}(?![\w.])";
            return Regex.IsMatch(formula, pattern);
        }
        static string EscapeSpecialCharacters(string input)
        {
            var array =new List<string>() { };
            var str = input;
            foreach (var c in array)
            {
                   if(str.Contains(c))str=str.Replace(c,@"\"+c);
            }
            return str;
        }
    }
}
