/*
 * Runs one payment request from the command line. It validates the invoice-number and amount
 * arguments, stops if the native interface reports it is already active, and sends the request
 * with fixed defaults. It then prints the numeric result, its description and a reply summary. Any
 * exception along the way, including the validation errors, ends as its message printed by Main.
 */
using System;

namespace Evletor
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                CheckArguments(args);
                // Runs after argument checks, so invalid input is reported before any native call
                // is made.
                bool isActive = Evletor.Active();
                if (isActive)
                {
                    throw new Exception("Is active(another process is already running): " + isActive);    
                }
                // Create structures
                REQUESTSTRUCTURE ReqStruct = new REQUESTSTRUCTURE();
                REPLYSTRUCTURE RepStruct = new REPLYSTRUCTURE();

                string invoicenumber = args[0];
                string amount = args[1];
                string tipAmount = "000000000000";

                ReqStruct.SetRequestObject(invoicenumber, amount, tipAmount);
                // Execute request
                uint Result = Evletor.eftPOS_Request(ref ReqStruct, ref RepStruct);

                //translate result
                string ResultInfo;
                // The indexer throws for a code absent from ResultsCode, and every such code is
                // reported as Unknown error.
                try
                {
                    ResultInfo = Evletor.ResultsCode[Result];
                }
                catch (Exception)
                {
                    ResultInfo = "Unknown error";
                }

                // Only three of the eight slots are filled, and the null entries left over print
                // as empty lines.
                string[] lines = new string[8];
                int i = 0;
                lines[i++] = "Result:" + Result;
                lines[i++] = "Result Descripton:" + ResultInfo;
                lines[i++] = RepStruct.Print();

                WriteLinesToOutput(lines);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Checks only the argument count and lengths, not that the amount is numeric. For example,
        /// 000000001250 passes and 1250 fails. The 30-character limit mirrors ResultsCode 0x3E8.
        /// </summary>
        private static void CheckArguments(string[] args)
        {
            if (args.Length != 2)
            {
                throw new Exception("--Invalid command. Please run as example: Evletor.exe a55_3000001 00000000005");
            }
            if (args[0].Length > 30)
            {
                throw new Exception("--Execution: " + args[0]+" "+args[1]+"\n  External reference (invoice) number shouldn't be more than 30 chars. long");
            }
            if (args[1].Length != 12)
            {
                throw new Exception("--Execution: " + args[0]+" "+args[1]+ "\n  Transaction amount should be 12 digits (right justified zero filled)");
            }
        }

        private static void WriteLinesToOutput(string[] lines)
        {
            foreach (var line in lines)
            {
                Console.WriteLine(line);
            }
        }
    }
}
