/*
 * Base class for pipeline units that evaluate a DynamicExpresso expression on each message, with
 * access to the previous message's values. A subclass sets the current values with
 * SetExpressionVariable and the previous ones with SetExpressionPreVariable, which adds a PRE_
 * prefix. It then rewrites the configured expression with ReplaceExpression and evaluates it on
 * _interpreter. Previous values live in the shared cache under Config.LastValueShareKey, so units
 * configured with the same key read and write one map and lock on the same _lastValueShareLocker.
 * Start applies that key in the cache and Stop releases it.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Services;
using DynamicExpresso;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 动态表达式处理单元
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class DynamicExpressoDataProcessingUnit<T>  : DataProcessingUnitBase<T>, IRunningControl where T : DynamicExpressoDataProcessingUnitConfig
    {
        /// <summary>
        /// Numeric literals in expressions default to decimal. Variables stay on this interpreter
        /// once set, so a name set for one message is still defined for later messages that lack
        /// it.
        /// </summary>
        protected readonly Interpreter _interpreter;


        DynamicExpressResultLastValueShareCache _shareCache;

        /// <summary>
        /// The locker comes from the cache per share key, so it serialises every unit that uses the
        /// same key, not just this instance.
        /// </summary>
        protected object _lastValueShareLocker => _shareCache.GetLocker(Config.LastValueShareKey);


        /// <summary>
        /// Reads and writes go straight to the shared cache, so a value written by one unit is seen
        /// by every unit on the same key. It can be null when nothing has been stored, which is why
        /// callers use ?.
        /// </summary>
        protected Dictionary<string, object>? _lastFlowDynamicParamMap { get=>_shareCache.GetValue(Config.LastValueShareKey)  ; set => _shareCache.SetValue(Config.LastValueShareKey,value); }

        public DynamicExpressoDataProcessingUnit(T config, DynamicExpressResultLastValueShareCache shareCache) : base(config)
        {
            // The cache is required because the locker and the previous-value map both depend on
            // it.
            _shareCache = shareCache ?? throw new ArgumentNullException(nameof(shareCache));
            // 初始化DynamicExpresso解释器
            _interpreter = new Interpreter().SetDefaultNumberType(DefaultNumberType.Decimal);
            // 添加默认全局函数
            _interpreter.SetVariable("this", new ProcessingMethods());
        }


        /// <summary>
        /// 设置解释器的变量值
        /// </summary>
        /// <param name="name">变量名称</param>
        /// <param name="value">变量值</param>
        protected virtual void SetExpressionVariable(string name, object? value)
        {
            // Decimal, bool, string and DateTime values are set unchanged. Any other non-null
            // value is tried as a decimal via its ToString, and only if that fails is the raw
            // object set.
            if (value is null)
            {
                _interpreter.SetVariable(name, null);
            }
            else if (value is decimal d)
            {
                _interpreter.SetVariable(name, d);
            }
            else if (value is bool b)
            {
                _interpreter.SetVariable(name, b);
            }
            else if (value is string s)
            {
                _interpreter.SetVariable(name, s);
            }
            else if (value is DateTime dt)
            {
                _interpreter.SetVariable(name, dt);
            }
            else if (decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.CurrentCulture, out var dc))
            {
                _interpreter.SetVariable(name, dc);
            }
            else
            {
                _interpreter.SetVariable(name, value);
            }
        }

        /// <summary>
        /// 设置前一次解释器的变量值
        /// </summary>
        /// <param name="name">变量名称</param>
        /// <param name="value">变量值</param>
        protected void SetExpressionPreVariable(string name, object? value)
        {
            // Previous values share the interpreter with current ones, so they are told apart only
            // by the PRE_ name prefix.
            SetExpressionVariable(GetPreVariableName(name), value);
        }
        /// <summary>
        /// 替换表达式中自定义的函数
        /// </summary>
        /// <param name="expression">进行替换Excel的表达式内容</param>
        /// <returns>替换后的表达式内容</returns>
        protected string ReplaceExpression(string expression)
        {
            // Change runs first, and its expansion already refers to PRE_ names directly. PREVALUE
            // then turns the remaining PREVALUE(x) calls into PRE_x.
            expression = ReplaceExpression_ChangeFunction(expression);
            expression = ReplaceExpression_PREVALUEFunction(expression);
            return expression;
        }

        /// <summary>
        /// 进行替换Excel表达式的PREVALUE函数
        /// </summary>
        /// <param name="expression">进行替换Excel的表达式内容</param>
        /// <returns>替换后的表达式内容</returns>
        private string ReplaceExpression_PREVALUEFunction(string expression)
        {
            // Matches PREVALUE(name) with optional spaces inside the parentheses, where name is
            // made of word characters. For example, "PREVALUE( speed )" becomes "PRE_speed".
            Regex regex = new Regex(@"PREVALUE\(\s*([\w\d_]+)\s*\)");
            return regex.Replace(expression, match =>
            {
                string varName = match.Groups[1].Value;
                return "PRE_" + varName;
            });
        }

        /// <summary>
        /// 进行替换Excel表达式的Change函数
        /// </summary>
        /// <param name="expression">进行替换Excel的表达式内容</param>
        /// <returns>替换后的表达式内容</returns>
        private string ReplaceExpression_ChangeFunction(string expression)
        {
            // 编写正则表达式匹配Change函数调用
            var pattern = @"Change\(\s*(.*?)\s*,\s*(.*?)\s*\)";
            // The lazy groups end the first argument at the first comma and the second at the
            // first closing parenthesis. Arguments must therefore hold no commas or parentheses of
            // their own.
            Regex regex = new Regex(pattern);
            return regex.Replace(expression, match =>
            {
                // The rewrite gives current minus previous, and adds arg2 when that difference is
                // negative. For example, Change(a, 100) with a = 3 and PRE_a = 98 gives 3 - 98 =
                // -95, then -95 + 100 = 5. arg1 is also pasted after "PRE_", so it must be a plain
                // variable name.
                var arg1 = match.Groups[1].Value;  // 当前值参数
                var arg2 = match.Groups[2].Value;  // 初始值参数

                // 构造替换后的表达式
                return $"({arg1} - PRE_{arg1} >= 0 ? {arg1} - PRE_{arg1} : ({arg1} - PRE_{arg1})+ {arg2})";
            });
        }

        /// <summary>
        /// 获取变量的前一次解释器变量名称
        /// </summary>
        /// <param name="varName">变量原名称</param>
        /// <returns>变量的前一次解释器变量名称</returns>
        private string GetPreVariableName(string varName)
        {
            // Must produce the same prefix that ReplaceExpression_PREVALUEFunction and the Change
            // expansion write.
            return "PRE_" + varName;
        }

        public void Start()
        {
            // Applies this unit's share key in the cache.
            _shareCache.ApplyCacheKey(Config.LastValueShareKey);
        }

        public void Stop()
        {
            // Releases the share key that Start applied.
            _shareCache.ReleaseCacheKey(Config.LastValueShareKey);
        }
    }
}
