using System.Collections;
using System.Text;

namespace Alnotor.MobileSMARTS
{
    public class CsvParser
    {
        static int[][] aActionDecider;
        static CsvParser() 

        {
            aActionDecider =new int[9][];/*Array of Action Status*/
            aActionDecider[0]=new int[]{2,0,1,5}; 
            aActionDecider[1]=new int[]{2,0,1,5}; 
            aActionDecider[2]=new int[]{4,3,3,6}; 
            aActionDecider[3]=new int[]{4,3,3,6}; 
            aActionDecider[4]=new int[]{2,8,1,7}; 
            aActionDecider[5]=new int[]{5,5,5,5}; 
            aActionDecider[6]=new int[]{6,6,6,6}; 
            aActionDecider[7]=new int[]{5,5,5,5}; 
            aActionDecider[8]=new int[]{0,0,0,0};               
        }

        //Our Main Method to be called
        //Input csv string to be parsed
        //Output ArrayList of values
        public static ArrayList ParseLine(string strInputString, char separator, int FieldsCount = 0)

        {
            string stringTrim;
            if (strInputString == null || strInputString == string.Empty)
            {
                return new ArrayList();
            }
            stringTrim = strInputString.Trim();
            if (stringTrim.Length > 0 && stringTrim[0] == '#')
            {
                return new ArrayList();
            }

            int intTemp; /*Temp var to store various integer values*/
            int intLength; /*To store current length*/
            StringBuilder stringbuilder = new StringBuilder(); /*Temp var*/
            ArrayList alParsedData = new ArrayList();
            intLength = strInputString.Length;
            stringbuilder = stringbuilder.Append("");
            int currState = 0; /*Set current/initial state to 0*/
            for (intTemp = 0; intTemp < intLength; intTemp++)
            {
                currState = aActionDecider[currState][GetInputID(strInputString[intTemp], separator)]; /*get new/old state depending on current state and current received input token*/
                PerformAction(ref currState, strInputString[intTemp], ref stringbuilder, ref alParsedData); /*call relevent function and pass reference to all nessesary parameters*/
            }
                currState = aActionDecider[currState][3]; /*End of line: call the final time*/
                PerformAction(ref currState, '\0', ref stringbuilder, ref alParsedData);

            if (alParsedData.Count < FieldsCount)
            {
                int missingCount = FieldsCount - alParsedData.Count;
                for (int i = 0; i < missingCount; i++)
                {
                    alParsedData.Add(null);
                }

            }
            return alParsedData; /*return parsed data*/
        }

        private static int GetInputID(char chrInput, char separator)

        {
            if (chrInput == '"') /*its Double-Quote: "*/
                return 0;
            if (chrInput == separator) /*its the separator*/
                return 1;
            /*else treat it as an ordinary character*/

            return 2;
        }

        /**************************************************************
   Function: PerformAction() 
   Input   : Input String char,current string and ArrayList
   Output  : 
   Description:This function takes cares of the Action 
    to be taken by decider function
    and does the relevent action
   ***************************************************************/
        private static void PerformAction(ref int intCurrState, char chrInputChar, ref StringBuilder strElem, ref ArrayList alParsedCsv)

        {
            string strTemp;
            switch (intCurrState)
            {
                case 0:
                    strTemp = strElem.ToString(); /*Convert the string builder to a string*/
                    alParsedCsv.Add(strTemp); /*add it to the ArrayList*/
                    /*Create new strig builder for new element*/
                    strElem = new StringBuilder();
                    break;
                case 1:
                    strElem.Append(chrInputChar); /*insert the char in the string builder*/
                    break;
                case 2:
                    /*Opening quote: nothing to do*/
                    break;
                case 3:
                case 4:
                    strElem.Append(chrInputChar); /*insert the char in the string builder*/
                    break;
                case 5:
                    strTemp = strElem.ToString(); /*Convert the string builder to a string*/
                    alParsedCsv.Add(strTemp); /*add it to the ArrayList*/
                    break;
                case 6:
                    alParsedCsv.Clear(); /*Invalid CSV...return empty list*/
                    break;
                case 7:
                    /*Remove the last char*/
                    strElem.Remove(strElem.Length - 1, 1);
                    strTemp = strElem.ToString(); /*Convert the string builder to a string*/
                    alParsedCsv.Add(strTemp); /*add it to the ArrayList*/
                    strElem = new StringBuilder(); /*Create new strig builder for new element*/
                    intCurrState = 5; /*Change/Reset to previous state */
                    break;
                case 8:
                    /*Remove the last char*/
                    strElem.Remove(strElem.Length - 1, 1);
                    strTemp = strElem.ToString(); /*Convert the string builder to a string*/
                    alParsedCsv.Add(strTemp); /*add it to the ArrayList*/
                    strElem = new StringBuilder(); /*Create new strig builder for new element*/
                    intCurrState = 0; /*Change/Reset to New state */
                    break;
            }
        }
    }
}
