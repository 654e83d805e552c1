/*
 * Base for data sources that test boolean expressions with a DynamicExpresso interpreter.
 * Subclasses bind values through SetExpressionVariable and then call ExecuteExpression, which
 * yields true, false, or null on failure.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.Models;
using DynamicExpresso;
using Microsoft.Extensions.Logging;
using WELDEREX.Threading;
using System;
using System.Globalization;

namespace TALDAREN.Framework.DataPipline.DataSourceImpl
{
    public abstract class DynamicExpressoDataSource<T> : DataSourceBase<T> where T : IDataSourceConfig
    {
        private readonly ILogger _logger;

        protected readonly Interpreter _interpreter;

        protected DynamicExpressoDataSource(T config, PubSubClient pubSubClient) : base(config, pubSubClient)
        {
            _logger = ApplicationLogging.CreateLogger(GetType().FullName);
            _interpreter = new Interpreter();
            // Expressions can reach a ProcessingMethods instance under the name this.
            _interpreter.SetVariable("this", new ProcessingMethods());
            // Numeric literals parse as decimal, matching the decimal form SetExpressionVariable
            // gives numeric values, so an expression like x > 1.5 compares decimal with decimal.
            _interpreter.SetDefaultNumberType(DefaultNumberType.Decimal);
        }

        protected void SetExpressionVariable(string name, object value)
        {
            if (value == null)
            {
                _interpreter.SetVariable(name, null);
                return;
            }
            if (value is decimal d)
            {
                _interpreter.SetVariable(name, d);
                return;
            }
            if (value is bool b)
            {
                _interpreter.SetVariable(name, b);
                return;
            }
            if (value is string str)
            {
                _interpreter.SetVariable(name, str);
                return;
            }
            if (value is DateTime dt)
            {
                _interpreter.SetVariable(name, dt);
                return;
            }
            // Other values go through their text form, so an int 42 becomes "42" and then 42m.
            // Strings are caught earlier, so "12" stays a string, and anything that fails to parse
            // is bound unchanged.
            if (decimal.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.CurrentCulture, out var number))
            {
                _interpreter.SetVariable(name, number);
                return;
            }
            _interpreter.SetVariable(name, value);
        }

        protected bool? ExecuteExpression(string expression)
        {
            try
            {
                // Any failure, such as a syntax error or an unknown identifier, is logged and
                // returned as null, which lets callers tell it apart from false.
                return _interpreter.Eval<bool>(expression);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Execute expression failed");
                return null;
            }
        }
    }
}
