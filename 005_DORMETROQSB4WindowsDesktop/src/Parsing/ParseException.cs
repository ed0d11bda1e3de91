/*
 * Describes a failed parse, recording the input string, the position reached and what the parser
 * expected there, both in the message and as properties.
 */
using System;

namespace DORMETRO.QSB4WindowsDesktop.Parsing
{
    class ParseException : Exception
    {
        public string LookingFor { get; }
        public int Index { get; }
        public string ParseString { get;  }

        public ParseException(string parseString, string lookingFor, int index) : base(string.Format("Error parsing string '{0}' at position {1} while looking for {2}", parseString, index, lookingFor))
        {
            ParseString = parseString;
            Index = index;
            LookingFor = lookingFor;
        }
        /// <summary>
        /// Same as the constructor above, but keeps the causing exception as the inner exception,
        /// and the message ends with a colon and space.
        /// </summary>
        public ParseException(string parseString, string lookingFor, int index, Exception exception) : base(string.Format("Error parsing string '{0}' at position {1} while looking for {2}: ", parseString, index, lookingFor), exception)
        {
            ParseString = parseString;
            Index = index;
            LookingFor = lookingFor;
        }

    }
}
