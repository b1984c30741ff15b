// Stand-in for the Gameloop.Vdf library: only the members this project calls, reading and writing Valve KeyValues text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Gameloop.Vdf.Linq;

namespace Gameloop.Vdf.Linq
{
    public abstract class VToken
    {
        /// <summary>Child by key; only objects have children.</summary>
        public virtual VToken this[object key]
        {
            get => throw new InvalidOperationException($"Cannot access child value on {GetType().Name}.");
            set => throw new InvalidOperationException($"Cannot set child value on {GetType().Name}.");
        }

        /// <summary>This token as T: the token itself when it is a T, else a value converted to T.</summary>
        public T Value<T>()
        {
            if (this is T token)
            {
                return token;
            }
            if (this is VValue value)
            {
                return value.ConvertTo<T>();
            }
            throw new InvalidCastException($"Cannot convert {GetType().Name} to {typeof(T).Name}.");
        }
    }

    public class VProperty : VToken
    {
        public VProperty(string key, VToken value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }

        public VToken Value { get; set; }
    }

    public class VObject : VToken, IEnumerable<VProperty>
    {
        private readonly List<VProperty> Children = new();

        public void Add(string key, VToken value) => Children.Add(new VProperty(key, value));

        /// <summary>The value of key, null when absent; setting replaces it or adds it at the end.</summary>
        public VToken this[string key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set
            {
                var property = Children.Find(x => x.Key == key);
                if (property is null)
                {
                    Add(key, value);
                }
                else
                {
                    property.Value = value;
                }
            }
        }

        public override VToken this[object key]
        {
            get => this[Convert.ToString(key, CultureInfo.InvariantCulture)];
            set => this[Convert.ToString(key, CultureInfo.InvariantCulture)] = value;
        }

        public bool TryGetValue(string key, out VToken value)
        {
            value = Children.Find(x => x.Key == key)?.Value;
            return value is not null;
        }

        public IEnumerable<VProperty> Properties() => Children;

        public T Value<T>(string key) => this[key] is { } token ? token.Value<T>() : default;

        public IEnumerator<VProperty> GetEnumerator() => Children.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class VValue : VToken
    {
        private readonly object Raw;

        /// <summary>Kept as given; written as text (numbers in invariant culture).</summary>
        public VValue(object value)
        {
            Raw = value;
        }

        internal T ConvertTo<T>()
        {
            if (Raw is T value)
            {
                return value;
            }
            return (T)Convert.ChangeType(Raw, typeof(T), CultureInfo.InvariantCulture);
        }

        public override string ToString() => Raw is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : Convert.ToString(Raw, CultureInfo.InvariantCulture);
    }
}

namespace Gameloop.Vdf
{
    public static class VdfConvert
    {
        /// <summary>
        /// Reads one "key" value pair: quoted or bare tokens, nested { } objects, // comments,
        /// escapes \" \\ \n \t.
        /// </summary>
        public static VProperty Deserialize(string value)
        {
            var reader = new Reader(value);
            return reader.ReadProperty() ?? throw new FormatException("Empty VDF text.");
        }

        /// <summary>Writes a token as KeyValues text, objects as tab-indented blocks.</summary>
        public static string Serialize(VToken value)
        {
            var builder = new StringBuilder();
            switch (value)
            {
                case VProperty property:
                    Write(builder, property, 0);
                    break;
                case VObject obj:
                    foreach (var child in obj.Properties())
                    {
                        Write(builder, child, 0);
                    }
                    break;
                default:
                    builder.Append('"').Append(Escape(value?.ToString())).Append('"');
                    break;
            }
            return builder.ToString();
        }

        private static void Write(StringBuilder builder, VProperty property, int depth)
        {
            var indent = new string('\t', depth);
            builder.Append(indent).Append('"').Append(Escape(property.Key)).Append('"');
            if (property.Value is VObject obj)
            {
                builder.Append('\n').Append(indent).Append("{\n");
                foreach (var child in obj.Properties())
                {
                    Write(builder, child, depth + 1);
                }
                builder.Append(indent).Append("}\n");
            }
            else
            {
                builder.Append("\t\t\"").Append(Escape(property.Value?.ToString())).Append("\"\n");
            }
        }

        private static string Escape(string text) => (text ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t");

        private class Reader
        {
            private readonly string Text;
            private int Position;

            public Reader(string text)
            {
                Text = text ?? string.Empty;
            }

            public VProperty ReadProperty()
            {
                var key = ReadToken(out var quoted);
                if (key is null)
                {
                    return null;
                }
                if (!quoted && (key == "{" || key == "}"))
                {
                    throw Error($"Unexpected '{key}'");
                }
                return new VProperty(key, ReadValue());
            }

            private VToken ReadValue()
            {
                var token = ReadToken(out var quoted) ?? throw Error("Missing value");
                if (quoted || token != "{")
                {
                    if (!quoted && token == "}")
                    {
                        throw Error("Unexpected '}'");
                    }
                    return new VValue(token);
                }
                var obj = new VObject();
                while (true)
                {
                    var key = ReadToken(out quoted) ?? throw Error("Missing '}'");
                    if (!quoted && key == "}")
                    {
                        return obj;
                    }
                    if (!quoted && key == "{")
                    {
                        throw Error("Unexpected '{'");
                    }
                    obj.Add(key, ReadValue());
                }
            }

            /// <summary>The next token, null at the end; braces come back as "{" / "}" unquoted.</summary>
            private string ReadToken(out bool quoted)
            {
                quoted = false;
                SkipSpace();
                if (Position >= Text.Length)
                {
                    return null;
                }
                var c = Text[Position];
                if (c == '{' || c == '}')
                {
                    Position++;
                    return c.ToString();
                }
                var builder = new StringBuilder();
                if (c == '"')
                {
                    quoted = true;
                    Position++;
                    while (true)
                    {
                        if (Position >= Text.Length)
                        {
                            throw Error("Unterminated string");
                        }
                        c = Text[Position++];
                        if (c == '"')
                        {
                            return builder.ToString();
                        }
                        if (c == '\\' && Position < Text.Length)
                        {
                            var next = Text[Position++];
                            switch (next)
                            {
                                case 'n': builder.Append('\n'); break;
                                case 't': builder.Append('\t'); break;
                                case '\\': builder.Append('\\'); break;
                                case '"': builder.Append('"'); break;
                                default: builder.Append('\\').Append(next); break;
                            }
                            continue;
                        }
                        builder.Append(c);
                    }
                }
                while (Position < Text.Length)
                {
                    c = Text[Position];
                    if (char.IsWhiteSpace(c) || c == '{' || c == '}' || c == '"')
                    {
                        break;
                    }
                    builder.Append(c);
                    Position++;
                }
                return builder.ToString();
            }

            private void SkipSpace()
            {
                while (Position < Text.Length)
                {
                    if (char.IsWhiteSpace(Text[Position]))
                    {
                        Position++;
                    }
                    else if (Text[Position] == '/' && Position + 1 < Text.Length && Text[Position + 1] == '/')
                    {
                        while (Position < Text.Length && Text[Position] != '\n')
                        {
                            Position++;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            private FormatException Error(string message) => new($"{message} at position {Position} of the VDF text.");
        }
    }
}
