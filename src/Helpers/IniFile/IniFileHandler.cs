/*
 * Parses INI-style text into named sections of name=value settings, and writes those sections back
 * out as text. ReadFile loads a file's text and passes it to FromString. FromString walks the
 * lines and adds each header and setting to m_Sections as it goes. ToString rebuilds text from the
 * same collection, and WriteFile saves it. Parsing stops at the first malformed line and keeps
 * whatever was added before it; nothing here clears m_Sections, so a second read adds to the
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using torneTec.SetupGen.Helpers.Logging;

namespace torneTec.SetupGen.Helpers.IniFile
{
    // Example ini file
    /*
[Version]
ImportVersion=1.0
BuildVersion=1.0.0.555
[Log]
Error=C:\BuildLogs\Error_1.0.0.555.log
Warning=C:\BuildLogs\Warning_1.0.0.555.log
Info=C:\BuildLogs\Info_1.0.0.555.log
[MSBuild]
Version=12.0
     */

    public class IniFileHandler
    {
        /// <summary>
        /// FromString fills this collection, and ToString and both GetSection overloads read it; it
        /// is created once with the handler.
        /// </summary>
        private Sections m_Sections = new Sections();

        /// <summary>
        /// "\r\n" comes first so String.Split treats a Windows line break as one separator rather
        /// than two, which keeps iLinenumber in FromString matching the file's own line numbers;
        /// ToString writes only element 0.
        /// </summary>
        private readonly string[] LineEndings = new string[] { "\r\n", "\n", "\r" };

        // CTOR
        public IniFileHandler()
        {
            // nothing to do
        }

        // properties
        public Sections Sections
        {
            get
            {
                return m_Sections;
            }
        }

        // methods
        public Section GetSection(string name)
        {
            return this.Sections.GetSection(name);
        }

        public Section GetSection(int index)
        {
            return this.Sections.GetSection(index);
        }

        /// <summary>
        /// Returns FromString's result. If opening, reading or parsing throws, the error is logged
        /// and the method returns false instead of throwing.
        /// </summary>
        public bool ReadFile(string strINIFile)
        {
            Log.Logger.Trace("Read ini file: \"{0}\"", strINIFile);
            bool bReturn;
            try
            {
                StreamReader readFile = File.OpenText(strINIFile);
                string iniFileString = readFile.ReadToEnd();

                // clean up
                readFile.Close();
                readFile.Dispose();

                bReturn = this.FromString(iniFileString);
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Error reading ini file: \"{0}\", exception: \"{1}\".", strINIFile, ex.Message);
                bReturn = false;
            }
            Log.Logger.Trace("Finished reading ini file.");
            return bReturn;
        }

        /// <summary>
        /// Returns false and stops at the first malformed line: a header without ']', an empty
        /// section name, a setting without '=' or with an empty name, or a setting before any
        /// header. Blank lines and lines starting with ';' are skipped.
        /// </summary>
        public bool FromString(string iniFileString)
        {
            Log.Logger.Trace("Decode ini file from string");
            bool bSuccess = true;
            int iLinenumber = 0;
            try
            {
                string[] iniLines = iniFileString.Split(LineEndings, StringSplitOptions.None);

                string currentSection = string.Empty;
                foreach (string iniLine in iniLines)
                {
                    string line = string.Empty;
                    string name = string.Empty;
                    string val = string.Empty;

                    iLinenumber++;
                    // Trimming first lets indented headers, settings and ';' comments be
                    // recognised; a line starting with '#' is parsed like any other line.
                    line = iniLine.Trim();
                    if (line.Length > 0 && !line.StartsWith(";"))
                    {
                        if (line.StartsWith("["))
                        {
                            // section name
                            if (!line.EndsWith("]"))
                            {
                                Log.Logger.Error("Error in line {0}: no ']' found.", iLinenumber);
                                bSuccess = false;
                                break;
                            }

                            // extract section name
                            currentSection = line.Substring(1, line.Length - 2);
                            // Example: "[ Log ]" gives "Log" once the first and last characters
                            // are dropped and the rest is trimmed, while "[  ]" gives an empty
                            // name and ends parsing.
                            currentSection = currentSection.Trim();

                            // add section
                            if (currentSection.Length > 0)
                            {
                                // add new section
                                m_Sections.AddSection(currentSection);
                            }
                            else
                            {
                                Log.Logger.Error("Error in line {0}: empty section name.", iLinenumber);
                                bSuccess = false;
                                break;
                            }
                        }
                        else
                        {
                            // name value
                            if (currentSection.Length > 0)
                            {
                                // add value to current section

                                //name
                                name = string.Empty;
                                val = string.Empty;
                                // Only the first '=' splits the line, so a value may itself
                                // contain '=' signs.
                                int iEqualPos = line.IndexOf("=");

                                if (-1 != iEqualPos)
                                {
                                    name = line.Substring(0, iEqualPos).Trim();
                                    // Example: "Error = C:\a=b.log" gives name "Error" and value
                                    // "C:\a=b.log"; "Version=" gives an empty value, which is
                                    // accepted, while "=12.0" gives an empty name and ends
                                    // parsing.
                                    val = line.Substring(iEqualPos + 1, line.Length - (iEqualPos + 1)).Trim();

                                    if (name.Length > 0)
                                    {
                                        // add name value pair
                                        m_Sections.AddSetting(name, val);
                                    }
                                    else
                                    {
                                        Log.Logger.Error("Error in line {0}: empty name in name = value pair.", iLinenumber);
                                        bSuccess = false;
                                        break;
                                    }
                                }
                                else
                                {
                                    Log.Logger.Error("Error in line {0}: no '=' found.", iLinenumber);
                                    bSuccess = false;
                                    break;
                                }

                            }
                            else
                            {
                                Log.Logger.Error("Error in line {0}: name = value not allowed without preceding section header.", iLinenumber);
                                bSuccess = false;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Error decoding ini file string, exception: \"{0}\".", ex.Message);
                bSuccess = false;
                // Any exception reaches the caller after logging; ReadFile turns it into false,
                // but direct callers of FromString must catch it, including the one raised by a
                // null string.
                throw ex;
            }
            Log.Logger.Trace("Finished decoding ini file from string. {0} lines read", iLinenumber);
            return bSuccess;
        }

        /// <summary>
        /// When ToString returns an empty string, nothing is written and any existing file is left
        /// as it was; otherwise FileMode.Create replaces the file. Errors are logged with their
        /// stack trace and rethrown, unlike ReadFile, which returns false.
        /// </summary>
        public void WriteFile(string fileName)
        {
            try
            {
                string iniText = this.ToString();
                if (null != iniText && iniText.Length > 0)
                {
                    using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                    {
                        // Encoding.UTF8 puts a byte order mark at the start of the file.
                        using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                        {
                            sw.Write(iniText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Logger.Error("Can't write ini file \"{0}\": Exception: \"{1}\".", fileName, ex.Message);
                Log.Logger.Error(Log.FullStackTrace(ex));
                throw;
            }
        }

        /// <summary>
        /// Emits "[Name]", then one "name=value" line for every stored value, each ended by "\r\n",
        /// and a blank line after each section. Example: a Version section with ImportVersion
        /// holding "1.0" gives "[Version]\r\nImportVersion=1.0\r\n\r\n". Comments and spacing from
        /// parsed text are not kept.
        /// </summary>
        public override string ToString()
        {
            string returnString = string.Empty;

            // iterate all sections - then all settings
            try
            {
                StringBuilder sb = new StringBuilder();

                for (int i = 0; i < m_Sections.Count; i++)
                {
                    Section section = m_Sections.GetSection(i);
                    sb.Append("[");
                    sb.Append(section.Name);
                    sb.Append("]");
                    sb.Append(LineEndings[0]); // Windows style: \r\n

                    foreach (string sTmp in section.Settings.Keys)
                    {
                        IList<string> slTmp = section.Settings[sTmp];
                        // one setting can have multiple values
                        foreach (string item in slTmp)
                        {
                            sb.Append(sTmp);    // name
                            sb.Append("=");     // equal sign
                            sb.Append(item);    // setting
                            sb.Append(LineEndings[0]); // Windows style: \r\n
                        }
                    }
                    sb.Append(LineEndings[0]);
                }
                returnString = sb.ToString();
            }
            catch (Exception)
            {
                // An empty result makes WriteFile skip writing altogether.
                returnString = string.Empty;
            }

            return returnString;
        }
    }
}
