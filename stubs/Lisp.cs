// Stand-in for a CAD's AutoLISP interpreter: a small evaluator of the forms that CadRotHelper
// sends, and of user code made of the same forms. Variables are dynamically scoped, as in AutoLISP.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CadStub
{
    public class LispException : Exception
    {
        public LispException(string message) : base(message) {}
    }

    public class Symbol
    {
        public string Name { get; private set; }

        public Symbol(string name)
        {
            Name = name.ToUpperInvariant();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Values: nil is null, a list is a List of values, a function made by lambda is its own
    /// (LAMBDA params body...) list, an open file is its StreamWriter or StreamReader, and an error
    /// that vl-catch-all-apply caught is the Exception.
    /// </summary>
    public class Lisp
    {
        private static readonly Encoding Ansi = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage);
        private static readonly Symbol T = new Symbol("T");

        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();
        private readonly Dictionary<string, Func<List<object>, object>> _functions;

        public Lisp()
        {
            // Only these built-ins exist: defun, arithmetic, list functions and the rest of
            // AutoLISP are absent, so calling any of them fails with no function definition.
            _functions = new Dictionary<string, Func<List<object>, object>>
            {
                { "LOAD", args => EvalAll(File.ReadAllText(Arg<string>(args, 0, "stringp"), Ansi)) },
                { "OPEN", args => Open(Arg<string>(args, 0, "stringp"), Arg<string>(args, 1, "stringp")) },
                { "CLOSE", args => { Arg<IDisposable>(args, 0, "streamp").Dispose(); return null; } },
                { "PRINC", Princ },
                { "STRCAT", args => string.Concat(args.Select((value, i) => Arg<string>(args, i, "stringp"))) },
                { "CHR", args => ((char)Arg<int>(args, 0, "fixnump")).ToString() },
                { "READ", args => { object form; new Reader(Arg<string>(args, 0, "stringp")).TryRead(out form); return form; } },
                { "EVAL", args => Eval(Nth(args, 0)) },
                { "VL-CATCH-ALL-APPLY", CatchAllApply },
                { "VL-CATCH-ALL-ERROR-P", args => Nth(args, 0) is Exception ? T : null },
                { "VL-CATCH-ALL-ERROR-MESSAGE", args => Arg<Exception>(args, 0, "vl-catch-all-apply-error").Message }
            };
        }

        /// <summary>
        /// Evaluates each form of the text in turn and answers the last value.
        /// </summary>
        public object EvalAll(string text)
        {
            Reader reader = new Reader(text);
            object form;
            object value = null;
            while (reader.TryRead(out form))
                value = Eval(form);
            return value;
        }

        public object Eval(object form)
        {
            Symbol symbol = form as Symbol;
            if (symbol != null)
            {
                object value;
                if (symbol.Name == T.Name) return T;
                _variables.TryGetValue(symbol.Name, out value);
                return value;
            }
            List<object> list = form as List<object>;
            if (list == null) return form;

            Symbol head = list[0] as Symbol;
            switch (head == null ? "" : head.Name)
            {
                case "QUOTE":
                    return Nth(list, 1);
                case "SETQ":
                    object assigned = null;
                    for (int i = 1; i + 1 < list.Count; i += 2)
                    {
                        assigned = Eval(list[i + 1]);
                        _variables[Arg<Symbol>(list, i, "symbolp").Name] = assigned;
                    }
                    return assigned;
                case "PROGN":
                    return Progn(list, 1);
                case "IF":
                    if (Eval(Nth(list, 1)) != null)
                        return Eval(Nth(list, 2));
                    return Eval(Nth(list, 3));
                case "LAMBDA":
                    return list;
            }

            object function = head != null ? head : Eval(list[0]);
            List<object> args = new List<object>();
            for (int i = 1; i < list.Count; i++)
                args.Add(Eval(list[i]));
            return Apply(function, args);
        }

        private object Progn(List<object> forms, int start)
        {
            object value = null;
            for (int i = start; i < forms.Count; i++)
                value = Eval(forms[i]);
            return value;
        }

        /// <summary>
        /// Calls a function: a symbol naming a lambda variable or a built-in, or a lambda list.
        /// </summary>
        private object Apply(object function, List<object> args)
        {
            Symbol name = function as Symbol;
            if (name != null)
            {
                object value;
                Func<List<object>, object> builtIn;
                if (_variables.TryGetValue(name.Name, out value) && IsLambda(value))
                    function = value;
                else if (_functions.TryGetValue(name.Name, out builtIn))
                    return builtIn(args);
                else
                    throw new LispException("no function definition: " + name.Name);
            }
            if (!IsLambda(function))
                throw new LispException("bad function: " + Print(function, true));

            // Parameters are bound for the call and their old values restored after it.
            List<object> lambda = (List<object>)function;
            List<object> parameters = lambda[1] as List<object> ?? new List<object>();
            Dictionary<string, object> saved = new Dictionary<string, object>();
            for (int i = 0; i < parameters.Count; i++)
            {
                string parameter = Arg<Symbol>(parameters, i, "symbolp").Name;
                object old;
                _variables.TryGetValue(parameter, out old);
                saved[parameter] = old;
                // Missing arguments bind to nil and extra ones are dropped, where AutoLISP raises
                // too few or too many arguments; a / in the parameter list is bound like any other
                // parameter, so the locals after it take arguments too.
                _variables[parameter] = i < args.Count ? args[i] : null;
            }
            try
            {
                return Progn(lambda, 2);
            }
            finally
            {
                foreach (KeyValuePair<string, object> entry in saved)
                    _variables[entry.Key] = entry.Value;
            }
        }

        private static bool IsLambda(object value)
        {
            List<object> list = value as List<object>;
            return list != null && list.Count > 1 && list[0] is Symbol && ((Symbol)list[0]).Name == "LAMBDA";
        }

        private object CatchAllApply(List<object> args)
        {
            try
            {
                List<object> callArgs = Nth(args, 1) as List<object> ?? new List<object>();
                return Apply(Nth(args, 0), callArgs);
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        private static object Open(string path, string mode)
        {
            try
            {
                switch (mode.ToLowerInvariant())
                {
                    case "w": return new StreamWriter(path, false, Ansi);
                    case "a": return new StreamWriter(path, true, Ansi);
                    case "r": return new StreamReader(path, Ansi);
                }
            }
            catch (Exception)
            {
                return null;
            }
            throw new LispException("bad argument type: open mode " + Print(mode, true));
        }

        /// <summary>
        /// (princ) prints nothing and answers "", which prints as nothing; the command line the
        /// stand-in prints to is standard error.
        /// </summary>
        private static object Princ(List<object> args)
        {
            if (args.Count == 0) return "";
            TextWriter target = args.Count > 1 ? Arg<StreamWriter>(args, 1, "streamp") : Console.Error;
            target.Write(Print(args[0], false));
            return args[0];
        }

        /// <summary>
        /// The list's item at index, or nil past its end, as a missing argument reads.
        /// </summary>
        private static object Nth(List<object> list, int index)
        {
            return index < list.Count ? list[index] : null;
        }

        private static TValue Arg<TValue>(List<object> args, int index, string predicate)
        {
            object value = Nth(args, index);
            if (value is TValue) return (TValue)value;
            throw new LispException("bad argument type: " + predicate + " " + Print(value, true));
        }

        /// <summary>
        /// A value as princ (quoted false) or an error message (quoted true) shows it.
        /// </summary>
        public static string Print(object value, bool quoted)
        {
            if (value == null) return "nil";
            string text = value as string;
            if (text != null)
                return quoted ? "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : text;
            List<object> list = value as List<object>;
            if (list != null)
                return "(" + string.Join(" ", list.Select(item => Print(item, quoted))) + ")";
            if (value is double)
                return ((double)value).ToString("0.0#####", CultureInfo.InvariantCulture);
            if (value is int || value is Symbol)
                return value.ToString();
            return "#<" + value.GetType().Name + ">";
        }

        /// <summary>
        /// Reads forms from text: lists, 'x, strings, integers, reals, symbols and ; comments.
        /// </summary>
        private class Reader
        {
            private readonly string _text;
            private int _position;

            public Reader(string text)
            {
                _text = text;
            }

            public bool TryRead(out object form)
            {
                SkipBlanks();
                form = null;
                if (_position >= _text.Length) return false;
                form = Read();
                return true;
            }

            private object Read()
            {
                SkipBlanks();
                if (_position >= _text.Length) throw new LispException("malformed list on input");
                char c = _text[_position++];
                if (c == ')') throw new LispException("extra right paren on input");
                if (c == '\'') return new List<object> { new Symbol("QUOTE"), Read() };
                if (c == '"') return ReadString();
                if (c == '(')
                {
                    List<object> list = new List<object>();
                    while (true)
                    {
                        SkipBlanks();
                        if (_position < _text.Length && _text[_position] == ')')
                        {
                            _position++;
                            return list.Count == 0 ? null : list;
                        }
                        list.Add(Read());
                    }
                }

                int start = _position - 1;
                while (_position < _text.Length && !char.IsWhiteSpace(_text[_position]) && "()'\";".IndexOf(_text[_position]) < 0)
                    _position++;
                string atom = _text.Substring(start, _position - start);
                int integer;
                double real;
                if (int.TryParse(atom, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out integer)) return integer;
                if (double.TryParse(atom, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return real;
                if (string.Equals(atom, "nil", StringComparison.OrdinalIgnoreCase)) return null;
                return new Symbol(atom);
            }

            private string ReadString()
            {
                StringBuilder text = new StringBuilder();
                while (_position < _text.Length)
                {
                    char c = _text[_position++];
                    if (c == '"') return text.ToString();
                    if (c == '\\' && _position < _text.Length)
                    {
                        c = _text[_position++];
                        // Only \n and \t are translated; any other escaped character is kept as
                        // itself, so \r reads as r and an octal escape as its plain digits, unlike
                        // AutoLISP's reader.
                        if (c == 'n') c = '\n';
                        else if (c == 't') c = '\t';
                    }
                    text.Append(c);
                }
                throw new LispException("malformed string on input");
            }

            private void SkipBlanks()
            {
                while (_position < _text.Length)
                {
                    // A ; comment always runs to the end of its line; AutoLISP's ;| |; block
                    // comments are not recognized, so text after |; on that line is skipped and
                    // the lines inside a multi-line one are read as code.
                    if (_text[_position] == ';')
                        while (_position < _text.Length && _text[_position] != '\n') _position++;
                    else if (char.IsWhiteSpace(_text[_position]))
                        _position++;
                    else
                        break;
                }
            }
        }
    }
}
