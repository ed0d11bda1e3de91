using System.Collections.Generic;

namespace DORMETRO.QSB4WindowsDesktop.Parsing
{
    /*
     * Take a string of query params, in the form:
     
       width=800px height=600px resizable=yes and title="qm srs v4: quest solo http://example.com/quest-solo/run?id=40"
       
	   Parse it into an in-memory representation that can be easily queried.
     */
    internal class ParamParser
    {
        public string ParamString { get; }

        private int _index;
        private char[] _chars;

        private char CurrentChar => _chars[_index];
        private bool Finished => _index >= _chars.Length;

        private string _key;

        public ParamParser(string paramString)
        {
            ParamString = paramString;
        }

        public Dictionary<string, ParamValue> Parse()
        {
            var paramDict = new Dictionary<string, ParamValue>();
            // Null, empty or all-whitespace input gives an empty dictionary, never an exception.
            if (string.IsNullOrWhiteSpace(ParamString)) return paramDict;

            _index = 0;
            _chars = ParamString.ToCharArray();
            while (!Finished)
            {
                SkipWhitespace();
                _key = ParseKey();
                if (_key == null) break;
                SkipWhitespace();
                ParseEquals();
                SkipWhitespace();
                var paramValue = ParseValue();
                // A repeated key overwrites the earlier value rather than throwing.
                paramDict[_key] = paramValue;
            }

            return paramDict;
        }

        private void SkipWhitespace()
        {
            while (!Finished && char.IsWhiteSpace(CurrentChar)) _index++;
        }

        private void ParseEquals()
        {
            /*
             * We should be sitting on an '='
             */
            if (!Finished && CurrentChar == '=')
            {
                _index++;
                return;
            }

            throw new ParseException(ParamString, "=", _index);
        }

        private string ParseKey()
        {
            var start = _index;
            while (!Finished && CurrentChar != '=') _index++;
            var key = new string(_chars, start, _index - start).TrimEnd();
            // An empty key means the text ran out or the cursor sits on '=', so Parse stops
            // instead of looping.
            if (key.Length == 0) return null;
            return key;
        }

        private ParamValue ParseValue()
        {
            // A trailing "k=" ends here with nothing left and gives an empty value.
            if (!Finished && (CurrentChar == '"' || CurrentChar == '\'')) return ParseStringValue();
            var start = _index;
            while (!Finished && !char.IsWhiteSpace(CurrentChar)) _index++;
            return new ParamValue(new string(_chars, start, _index - start));
        }

        private ParamValue ParseStringValue()
        {
            /*
             * We should be sitting on the opening quote (which is " or ')
             */
            var quoteChar = CurrentChar;
            _index++; //move past opening quote
            var start = _index;
            while (!Finished && CurrentChar != quoteChar) _index++;
            // Running out before the matching quote means the value is unterminated; the reported
            // index equals the string length.
            if (Finished) throw new ParseException(ParamString, "closing quote for value of '" + _key + "'", _index);
            var value = new string(_chars, start, _index - start);
            _index++; //move past closing quote
            return new ParamValue(value);
        }
    }

    public class ParamValue
    {
        public bool IsInt { get; }
        public bool IsPercentage { get; }
        public string StringValue { get; }
        public int IntValue { get; }

        /*
         * Create a parameter in the form
         * 
         * width=800px
         * title="qm srs v4: quest solo http://example.com/quest-solo/run?id=40"
         */
        internal ParamValue(string stringValue)
        {
            // Trimming means a quoted "  x " is stored as "x".
            StringValue = stringValue?.Trim() ?? throw new System.ArgumentException("stringValue != null");

            /*
             * Let's see if it's a number.  We look for: "240" and "75%" and treat them both as ints.
             */

            var isPercentage = StringValue.EndsWith("%");

            // "75%" parses as 75 with IsPercentage set; "800px" fails, so IsInt stays false and
            // only StringValue is usable.
            if (int.TryParse(isPercentage ? StringValue.Substring(0, StringValue.Length - 1) : StringValue, out var intValue))
            {
				//int.TryParse returns false if the value is out of range, but that's okay.
                IsInt = true;
                IntValue = intValue;
                IsPercentage = isPercentage;
            }
        }

    }
}
