using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace EducateMeCommon
{
    /// <summary>
    /// The arithmetic function for intergers for the staff tool
    /// </summary>
    public class Math2
    {
        #region Symbols

        /// <summary>
        /// All the symbols that can appear in the equation - string seperator symbol
        /// </summary>
        static char[] symbols = new char[] { '=', '+', '-', '×', '÷' };

        /// <summary>
        /// The symbol for an equals operation
        /// </summary>
        public static char SignEquals { get { return symbols[0]; } }

        /// <summary>
        /// The symbol for multplication
        /// </summary>
        public static char SignMultiply{ get { return symbols[3]; } }

        /// <summary>
        /// The symbol for division
        /// </summary>
        public static char SignDivide{ get { return symbols[4]; } }

        /// <summary>
        /// The symbol for addition
        /// </summary>
        public static char SignAdd{ get { return symbols[1]; } }

        /// <summary>
        /// The symbol for subtration
        /// </summary>
        public static char SignSubtract{ get { return symbols[2]; } }

        #endregion

        /// <summary>
        /// Solves a string equation into a number
        /// </summary>
        /// <param name="equation">a string containg only numbers and symbols from the 'symbols' array with no spaces</param>
        /// <param name="ObeyBomdas">Applies Bomdass to the equation - dividing and multiplying first
        /// then addition and subtration (default false)</param>
        /// <returns>The answer of an equation within the range of 32-bit floating point number
        /// including a decimal point</returns>
        public static float SolveEquation(string equation, bool ObeyBomdas)
        {
            //filter
            equation = equation.Replace(" ", "").Replace("=", "").ToLower().Replace('x', SignMultiply).Replace('*', SignMultiply).Replace('/', SignDivide);
            //split into components
            List<string> components = new List<string>();
            // Splits the text into alternating number and symbol entries, e.g. "12+3×4" gives 12,
            // +, 3, ×, 4.
            int NextStart = 0;
            for (int i = 0; i < equation.Length; i++)
            {
                // A leading sign, or two symbols in a row, leaves an empty number entry, which
                // float.Parse rejects. Numbers must therefore be unsigned.
                if (Array.IndexOf(symbols, equation[i]) > -1)
                {
                    components.Add(equation.Substring(NextStart, i - NextStart));
                    components.Add(equation[i].ToString());

                    NextStart = i + 1;
                }
            }
            // Adds the text after the last symbol. A trailing symbol makes this entry empty, and
            // parsing it throws.
            components.Add(equation.Substring(NextStart, equation.Length - NextStart));

            if (ObeyBomdas)
            { return SolveBomdas(components.ToArray()); }
            else
            { return Solve(components.ToArray()); }
        }

        #region Solve Functions

        /// <summary>
        /// Does all the individual operations -
        /// In Order (num1(op) num2)
        /// </summary>
        /// <returns>Solves a part of an equation - used to build up for a long equation</returns>
        private static float Solve(float num1, string op, float num2)
        {
            switch (op[0])
            {
                case '+': { return num1 + num2; }
                case '-': { return num1 - num2; }
                case '×': { return num1 * num2; }
                // This is float division, so dividing by zero gives infinity or NaN rather than an
                // exception.
                case '÷': { return num1 / num2; }
                case '=': { return num2; }

                // An unknown operator gives 0 rather than throwing.
                default: return 0;
            }
        }

        /// <summary>
        /// Solves the whole equation without Bomdas
        /// </summary>
        /// <param name="sum">An equation that has each component (number and symbol)
        /// to be solved.</param>
        /// <returns>Solves an equation w/o bomdas</returns>
        private static float Solve(string[] sum)
        {
            // Entries alternate number and operator, so operators sit at odd indices and a
            // well-formed sum has odd length.
            if (sum.Length < 3)
            { return float.Parse(sum[0]); } //nothing to solve - just a number
            float Ans = Solve(float.Parse(sum[0]), sum[1], float.Parse(sum[2]));
            // Works strictly left to right: "12+3×4" gives (12+3)×4 = 60.
            for (int i = 3; i < sum.Length; i+=2)
            { Ans = Solve(Ans, sum[i], float.Parse(sum[i + 1])); }
            return Ans;
        }

        /// <summary>
        /// Solves an equation obeying Bomdas
        /// </summary>
        /// <param name="sum"></param>
        /// <returns></returns>
        static float SolveBomdas(string[] sum)
        {
            // Multiplication and division share one pass, so they stay left to right among
            // themselves: "8÷2×2" is 8, and "12+3×4" becomes 12+12 = 24.
            sum = SolveBomdasOp(sum, SignMultiply, SignDivide);
            sum = SolveBomdasOp(sum, SignAdd, SignSubtract);

            return Solve(sum);
        }

        /// <summary>
        /// Solves the sum for only certain operation - pushes forward in passes
        /// </summary>
        /// <param name="sum">The equation to solve</param>
        /// <param name="op1">First symbol to use (char.MinValue - no symbol)</param>
        /// <param name="op2">Second symbol to use</param>
        /// <returns>An unfinished equation</returns>
        static string[] SolveBomdasOp(string[] sum, char op1, char op2)
        {
            return SolveBomdasOp(sum, new char[] { op1, op2 });
        }

        /// <summary>
        /// Solves the sum for only certain operation - pushes forward in passes
        /// </summary>
        /// <param name="sum">The equation to solve</param>
        /// <param name="ops">what symbols to be using</param>
        /// <returns>An unfinished equation</returns>
        static string[] SolveBomdasOp(string[] sum, char[] ops)
        {
            List<string> curr_sum = new List<string>(sum);
            //for operation pass until no more operations
            while ((ops.Length > 0 && curr_sum.Contains(ops[0].ToString()))
                || (ops.Length > 1 && curr_sum.Contains(ops[1].ToString())))
            {
                // Starts at 1 because index 0 holds a number.
                for (int i = 1; i < curr_sum.Count; i++)
                {
                    foreach (char symb in ops)
                    {
                        if (curr_sum[i][0] == symb)
                        {
                            float temp = Solve(float.Parse(curr_sum[i - 1]), curr_sum[i], float.Parse(curr_sum[i + 1]));
                            curr_sum.RemoveRange(i, 2);
                            // The result goes back into the list as text and is parsed again; both
                            // conversions use the current culture.
                            curr_sum[i - 1] = temp.ToString();
                            i--; // the next operator now stands at i: look at it next, left to right
                            break;
                        }
                    }
                }
            }
            return curr_sum.ToArray();
        }

        #endregion

        #region Trigonometry

        public static float ConvertDeg2Rad(float Degrees)
        { return (float)(Degrees * (Math.PI / 180)); }

        /// <summary>
        /// Angle is in degrees clockwise from straight up, with screen y growing downward. E.g.
        /// start (10,10), length 5, Angle 90 gives (15,10). The casts truncate toward zero, so a
        /// result can land one pixel short.
        /// </summary>
        public static Point AngleShoot(Point start, int length, int Angle)
        {
            //rotate counterclockwise by 90 degrees
            Angle = AddAngles( Angle, -90);
            return new Point((int)(start.X + Math.Cos(ConvertDeg2Rad(Angle)) * length),
                (int)(start.Y + Math.Sin(ConvertDeg2Rad(Angle)) * length));
        }

        /// <summary>
        /// Adds the angles in degrees with logic
        /// </summary>
        /// <param name="FAngle">First angle value</param>
        /// <param name="EAngle">Angle value to add</param>
        /// <returns>FAngle + EAngle within 0 - 360 degrees</returns>
        private static int AddAngles(int FAngle, int EAngle)
        {
            // Each normalisation step adds or subtracts 360 only once. FAngle must lie in
            // -360..719 and EAngle in -360..360 for the result to land in 0..359; e.g. 30 plus -90
            // gives 300.
            int Angle = 0;

            //normalise into 0 - 360 degrees
            if (FAngle >= 360) { FAngle -= 360; }
            if (FAngle < 0) { FAngle += 360; }

            Angle = FAngle + EAngle;

            //again normalise into 0 - 360 degrees range
            if (Angle >= 360) { Angle -= 360; }
            if (Angle < 0) { Angle += 360; }

            return Angle;
        }

        #endregion
    }
}
