/*
 * CSV.cs
 * 
 * This class encapsulates building a csv file.
 */
using System.Collections.Generic;
using System.Text;

namespace DORMETRO.Utilities.CSV
{
    /// <summary>
    /// Collects rows and renders them one per line, in the order AddRow was called.
    /// </summary>
    public class Csv
    {
        // private fields
        private List<CsvRow> _rows { get; set; }

        public Csv()
        {
            _rows = new List<CsvRow>();
        }

        /// <summary> 
        /// Adds a row.
        /// </summary>
        /// <param name="row">Row.</param>
        public void AddRow(CsvRow row)
        {
            _rows.Add(row);
        }

        // overrides
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (CsvRow row in _rows)
            {
                var csvRow = row.ToString();
                // A row that renders as an empty string is skipped, so a row with no values or one
                // empty value leaves no blank line. A row with two empty values renders "," and is
                // kept.
                if (!string.IsNullOrEmpty(csvRow))
                {
                    // AppendLine adds Environment.NewLine after every row, the last one included.
                    sb.AppendLine(csvRow);
                }                
            }
            return sb.ToString();
        }
        /// <summary>
        /// Format16DigitNumber
        /// Formats 16-digit numeric values so tools like MS Excel 2007 will stop
        /// displaying them in scientific notation after seeing 15 zeros.
        /// 
        /// This puts a single quote in front of the number.
        /// e.g. $"'{0}", perceptionQuestionId
        ///     
        /// Source:
        /// http://answers.yahoo.com/question/index?qid=20080226173135AAYbor6
        /// </summary>
        public static string Format16DigitNumber(string perceptionQuestionId)
        {
            // The value is only prefixed, not escaped. For example, "1234567890123456" becomes
            // "'1234567890123456".
            return string.Format("'{0}", perceptionQuestionId);            
        }
    }

    public class CsvRow
    {
        private List<object> _fieldValues { get; set; }
        private readonly string _separator = ",";

        /// <summary>
        /// The separator is fixed when the row is built. Only the exact name "nl-NL" switches to
        /// ";", because Dutch formatting uses "," as the decimal mark. "nl-BE" and "nl" keep ",". A
        /// null culture throws.
        /// </summary>
        public CsvRow(System.Globalization.CultureInfo culture)
        {
            _fieldValues = new List<object>();

            // if culture is Dutch
            if (culture.Name == "nl-NL")
                _separator = ";";
        }

        /// <summary>
        /// Adds the field's value.
        /// </summary>
        /// <param name="value">Object.</param>
        public void AddValue(object value)
        {
            _fieldValues.Add(value);
        }

        public override string ToString()
        {
            var escapedFieldValues = new List<string>();
            foreach (object val in _fieldValues)
            {
                escapedFieldValues.Add(Escape(val));
            }
            // With no values this returns "". There is no trailing separator.
            return string.Join(_separator, escapedFieldValues.ToArray());
        }

        private string Escape(object value)
        {
            // return blank string on empty cells
            string escapedValue = value == null ? "" : value.ToString();
            // Quotes are detected before doubling. For example, say "hi" becomes "say ""hi""" and
            // is then wrapped in quotes.
            bool hasQuotes = escapedValue.Contains("\"");
            // escape quotes by doubling quotes
            if (hasQuotes)
            {
                escapedValue = escapedValue.Replace("\"", "\"\"");
            }
            // wrap value in quotes if needed
            if (hasQuotes || escapedValue.Contains(_separator) || escapedValue.Contains("\n") || escapedValue.StartsWith(" ") || escapedValue.EndsWith(" "))
            {
                escapedValue = string.Format("{0}{1}{2}", "\"", escapedValue, "\"");
            }
            return escapedValue;
        }
    }
}
