/*
 * Two enums for formula tokens: one gives a token's kind (operand, function, subexpression,
 * argument, operator by position, whitespace), the other a finer subtype such as start, stop, or
 * the kind of operand or operator.
 */
using System;

namespace ExcelFormulaParser
{
    public enum ExcelFormulaTokenSubtype
    {
        Nothing,
        Start,
        Stop,
        Text,
        Number,
        Logical,
        Error,
        Range,
        Math,
        Concatenation,
        Intersection,
        Union
    }

    public enum ExcelFormulaTokenType
    {
        Noop,
        Operand,
        Function,
        Subexpression,
        Argument,
        OperatorPrefix,
        OperatorInfix,
        OperatorPostfix,
        Whitespace,
        Unknown
    }
}
