/*
 * Builds a delimited flat file from a model element and appends its rows. CSVPath derives the file
 * path from the last part of the element's stereotype and a number. MakeFlatFile creates or
 * empties that file. WriteCSVTitles then appends a header of "Name", "Type", "Stereotype" and the
 * tag names, and WriteInFlatFile appends data rows in the same tag-key order. Every row goes
 * through WriteLineCSV, which opens the file in append mode, writes one line and closes it. Write
 * failures are logged through the shared ConfigManager logger and reported as false.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using SyncDB.model;

namespace SyncDB.core
{
    class CSVManager
    {
        /// <summary>
        /// Shared configuration that supplies the output folder and the logger used throughout.
        /// </summary>
        private readonly ConfigManager cm;

        public CSVManager(ConfigManager cm)
        {
            this.cm = cm;
        }
		
		/// <summary>
		/// A missing "stereotype" key raises KeyNotFoundException from the dictionary lookup. A
		/// null or empty stereotype leaves the array all null, and null concatenates as an empty
		/// string.
		/// </summary>
		public string CSVPath(Dictionary<string, String> mainAttributes,int numberCSV) {

            // Without "::" the whole stereotype lands in index 2, the last; with "::" Split(':')
            // yields an empty entry between parts, so the last entry is the stereotype.
            string[] packageNames = GetProfileAndStereotype(mainAttributes["stereotype"]);

            string stereotype =  packageNames[packageNames.Length - 1];

            // Example: stereotype "Profile::Block" with numberCSV 2 splits to ["Profile", "",
            // "Block"], so the path is the generation folder plus "\Block2.csv".
            string pathExtension = "\\" + stereotype + numberCSV + ".csv";

            return cm.CSV_GENERATION_FOLDER + pathExtension;
        }
		
        public void MakeFlatFile(String filePath) {

            cm.logger.log("DEBUG", "start MakeFlatFile", 0); 
			// File.Create truncates an existing file to empty. Closing the handle at once lets the
			// later append writes open it again.
			System.IO.File.Create(filePath).Close();
            cm.logger.log("INFO", "the empty CSV file was created in: " + filePath, 0);
        }

        public bool WriteInFlatFile(Element element, string filePath, string separator)
        {
            cm.logger.log("DEBUG", "start WriteInFlatFile", 0); 

            // The columns line up with the header only because MakeCSVLine walks TagValuesKey in
            // the same order as WriteCSVTitles.
            String line = MakeCSVLine(element, separator);
			
			return WriteLineCSV(filePath, line);

        }
		
		public bool WriteLineCSV(String filePath, String values){

			bool success = false;
			
			try
            {	
                // Passing true appends, so each call adds one line after the previous ones instead
                // of overwriting them.
                using (StreamWriter sw = new StreamWriter(filePath, true, Encoding.UTF8))
                {
                    sw.WriteLine(values);
                    cm.logger.log("DEBUG", "WriteLineCSV: Written row -> "+ values, 0);
                    sw.Close();
					// The flag is set only after the write, so any exception leaves the result
					// false.
					success = true;                   
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                cm.logger.log("ERROR", "WriteCSVTitles-Exception: " + ex.ToString(), 0);
                cm.logger.log("ERROR", "WriteCSVTitles-Exception: Please correct the file's location or permissions for synchronization.", 0);
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "WriteCSVTitles-Exception: " + ex.Message + " | " + ex.StackTrace + " [ " + ex.GetType().ToString() + "]", 0);
            }
			
			return success;
		}

		public String MakeCSVLine(Element element,string separator)
        {
            cm.logger.log("DEBUG", "start MakeCSVLine", 0); 
            String line = element.Name + separator + element.Type + separator + element.Stereotype + separator;

            var tvCount = element.TagValuesKey.Count;
            var count = 0;

            // Each key takes the first TagValue whose Tag matches it, and later duplicates are
            // ignored. A key with no match adds no column at all, not an empty one.
            foreach (string key in element.TagValuesKey)
            {
                foreach (TagValue tv in element.TagValues)
                {
                    if (tv.Tag == key)
                    {

                        // A null or empty Value falls back to Notes. ValidateCSVValue calls
                        // Contains on the chosen string, so a null Notes raises
                        // NullReferenceException.
                        line += String.IsNullOrEmpty(tv.Value) ? ValidateCSVValue(tv.Notes) + separator : ValidateCSVValue(tv.Value) + separator;
                        count++;
                        break;
                    }
                }
            }

            // The trailing separator is cut only when every key matched, including when there are
            // zero keys. Example: keys [a, b], both found, gives "n;t;s;va;vb;" and then
            // "n;t;s;va;vb". Substring drops one character, so the whole separator is removed only
            // when it is one character long.
            line = (tvCount == count) ? line.Substring(0, line.Length - 1) : line;

            return line;

		}
		
		public bool WriteCSVTitles(Element element, string filePath, string separator)
        {
            cm.logger.log("DEBUG", "start WriteCSVTitles", 0);

            try
            {

                String line = "Name" + separator + "Type" + separator + "Stereotype" + separator;


                var tvCount = element.TagValuesKey.Count;
                var count = 0;

                foreach (string key in element.TagValuesKey)
                {
                    foreach (TagValue tv in element.TagValues)
                    {
                        if (tv.Tag == key)
                        {

                            // The tag name is taken from the matching TagValue, just as
                            // MakeCSVLine does, so the header has the same columns as the data
                            // rows for the same element.
                            line += ValidateCSVValue(tv.Tag) + separator;
                            count++;
                            break;
                        }
                    }
                }

                line = (tvCount == count) ? line.Substring(0, line.Length - 1) : line;

				// WriteLineCSV catches its own exceptions, so the outer catch covers only building
				// the line, for example a null Tag.
				return WriteLineCSV(filePath, line);
                
            }
            catch (Exception ex)
            {
                cm.logger.log("ERROR", "WriteCSVTitles-Exception: " + ex.ToString(), 0);
                return false;
            }
        }

        public String ValidateCSVValue(String csvValue)
        {

            // Example: "a;b" becomes "'a;b'". Values without ';' or a tab are returned unchanged.
            if (csvValue.Contains(";") || csvValue.Contains("\t"))
            {
				csvValue = "'" + csvValue + "'";
            }

            return csvValue;
        }
		
		 /// <summary>
        /// splits the stereotype separately taken as a string from the model into profile package and actual stereotype
        /// </summary>
        /// <param name="profileStereotype"></param>
        /// <returns>the parts split at ':'; the last entry holds the stereotype</returns>
        private string[] GetProfileAndStereotype(string profileStereotype)
        {
            // Three slots, so that index 2 holds an unqualified stereotype. Null or empty input
            // returns three nulls.
            string[] packageProfileAndStereotype = new string[3];


            if (!string.IsNullOrEmpty(profileStereotype))
            {
				if (profileStereotype.Contains("::"))
				{
					// Split replaces the array, so its length follows the input: "A::B::C" gives
					// five entries, with the stereotype last.
					packageProfileAndStereotype = profileStereotype.Split(':');
				}
				else
				{
					packageProfileAndStereotype[2] = profileStereotype;
				}
            }

            return packageProfileAndStereotype;
        }
    }
}
