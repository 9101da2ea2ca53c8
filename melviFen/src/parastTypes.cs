/*
 * Loads document types from a line-oriented file of <parastatiko> blocks into parallel lists and
 * answers lookups against them. readParastTypes must run first: it replaces the lists, and
 * decodeXML with xmlDataToValues fill the public current-record fields line by line until a
 * closing tag appends them. FindParastIndex turns a code string into a list position, which
 * fixValues uses to force an amount's sign from that entry's sign setting. getParastTypesAndDesc
 * lists the entries as "code-description" text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Globalization;

namespace melviFen
{
    public static class parastTypes
    {
        /// <summary>
        /// Fields of the record being read; reset at each opening tag and copied into the lists at
        /// its closing tag.
        /// </summary>
        public static Int16 parastCode;
        public static String parastDesc;
        public static String parastProshmo;
        public static String parastForm;

        /// <summary>
        /// Parallel lists in file order: the same index in each describes one entry. They stay null
        /// until readParastTypes runs.
        /// </summary>
        private static List<Int16> parastCodeL;
        private static List<String> parastDescL;
        private static List<String> parastProshmoL;
        private static List<String> parastFormL;

        public static void readParastTypes(String parastFile)
        {
            StreamReader SR = null;
            try
            {
             
                parastCodeL    = new List<Int16>();
                parastDescL    = new List<String>();
                parastProshmoL = new List<String>();
                parastFormL    = new List<String>();

                SR=File.OpenText(parastFile);
                String S;
                Boolean startParasReading = false;

                while ((S= SR.ReadLine()) != null)
                {
                    if (S.Trim() == "<parastatiko>") {startParasReading = true; parastCode = 0; parastDesc = parastProshmo = parastForm = null;}
                    else if (S.Trim() == "</parastatiko>")
                    {
                        // startParasReading is never cleared after the first opening tag, so only
                        // a closing tag that comes before any opening tag stops the reading.
                        if(startParasReading==true) 
                        {
                            parastCodeL.Add(parastCode);
                            parastDescL.Add(parastDesc);
                            parastProshmoL.Add(parastProshmo);
                            parastFormL.Add(parastForm);
                        }
                        else
                        {
                            MessageBox.Show("Τέλος χωρίς αρχή παραστατικού!");
                            break;
                        }
                    }
                    else if (S.Trim() == "" || (S.Trim().StartsWith("<") && S.Trim().EndsWith(">") && S.Trim().IndexOf('<', 1) < 0))
                    {
                        // a blank line, the declaration or the root's tag: no data
                    }
                    else
                    {
                        // Any other line must hold one element closed on the same line, such as
                        // "<kodikos>12</kodikos>"; otherwise reading stops and the entries already
                        // added are kept.
                        if (!decodeXML(S)) 
                        {
                            MessageBox.Show("Παραστατικά:Μη αναγνωρίσιμος κώδικας XML");
                            break;
                        }
                    }    
                }
                SR.Close();
            }
            catch
            {
                // Any exception, such as a code that is not a number, ends reading with the
                // entries already added still in the lists.
                if (SR != null) SR.Close();
                MessageBox.Show("Παραστατικά:Μη συμβατό αρχείο XML!");
            }


        }

        public static Boolean decodeXML(String lineRead)
        {
            // For "<kodikos>12</kodikos>": triggiStart is 8 and triggiEnd is 11, so the key starts
            // at 1 with length 7 ("kodikos") and the data starts at 9 with length 11 - 8 - 1 = 2
            // ("12").
            int triggiStart = lineRead.IndexOf('>');
            int triggiEnd   = lineRead.IndexOf("</");
            if ((triggiStart > -1) && (triggiEnd > -1))
            {
                int xmlKeyS = lineRead.IndexOf('<')+1;
                int xmlKeyL = lineRead.IndexOf('>') - xmlKeyS;
                string xmlKey = lineRead.Substring(xmlKeyS, xmlKeyL);

                int xmlDataL = triggiEnd - triggiStart - 1;
                string xmlData = lineRead.Substring(triggiStart+1, xmlDataL);
 
                xmlDataToValues(xmlKey, xmlData);
                return (true); 
            }
            return(false);
        }

        public static void xmlDataToValues(String xmlKeyR, String xmlDataR)
        {
            // Unknown keys are ignored. A "kodikos" value that is not a 16-bit integer throws
            // here, which readParastTypes catches.
            switch (xmlKeyR)
            {
                case "kodikos":     parastCode   = Convert.ToInt16(xmlDataR);   break;
                case "perigrafh":   parastDesc   = xmlDataR;   break;
                case "prosimo":     parastProshmo= xmlDataR;   break;
                case "forma":       parastForm   = xmlDataR;   break;
            }
        }

        public static int FindParastIndex(String parast)
        {
            // Stays -1 when no code matches, the text is not a number, or the lists have not been
            // loaded; otherwise it is the first matching position.
            int parastIndex = -1;
            try
            {
                Int16 parastNum = Convert.ToInt16(parast.Trim());
                for (Int16 i = 0; i < parastCodeL.Count; ++i)
                {
                    if (parastCodeL[i] == parastNum)
                    {
                        parastIndex = i;
                        break;
                    }
                }
            }
            catch { }
            return(parastIndex);
        }
        public static String fixValues(String pData, int pIndex, String formatStr)
        {
           // Invariant culture, so pData must use '.' as the decimal separator and the result uses
           // it too.
           NumberFormatInfo FormatSyst = new CultureInfo("", false).NumberFormat;
           Decimal pDataDec = Convert.ToDecimal(pData, FormatSyst);
           String retVal = "";
           String prosimo = parastProshmoL[pIndex];
           // "+" forces a positive value, "-" a negative one, "0" outputs zero and "U" keeps the
           // sign. For example "-5.5" under "+" with format "0.00" gives "5.50". Any other setting
           // returns an empty string.
           switch (prosimo)
           {
              case "+":
                 if(pDataDec < 0) pDataDec = pDataDec * -1;
                 retVal = pDataDec.ToString(formatStr, FormatSyst);
                 break;
              case "-":
                 if(pDataDec > 0) pDataDec = pDataDec * -1;
                 retVal = pDataDec.ToString(formatStr, FormatSyst);
                 break;
              case "0":
                 pDataDec = 0;
                 retVal = pDataDec.ToString(formatStr, FormatSyst);
                 break;
              case "U":
                 retVal = pDataDec.ToString(formatStr, FormatSyst);
                 break;
           }
           return retVal;
        }

        public static List<String> getParastTypesAndDesc()
        {
            List<String> parastLdesc = new List<String> ();
            for (int i = 0; i < parastCodeL.Count; i++)
            {
                parastLdesc.Add(parastCodeL[i] + "-" + parastDescL[i]);
            }

            return (parastLdesc);
        }
    }

}
