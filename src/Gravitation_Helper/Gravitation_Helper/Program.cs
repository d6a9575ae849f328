/*
 * Runs a one-client TCP server on port 11239 that keeps a list of bodies and answers text commands
 * about gravitational pull and the nearest body. Socket bytes are appended as ASCII to a buffer,
 * which is split on CRLF into upper-cased, space-separated commands. WORLD adds a body and
 * acknowledges it, CLEAR empties the list, PARENT reports the closest body's ID and CALC sums a
 * pull vector over every body. So WORLD messages must arrive before CALC or PARENT can name a
 * body. GetTSNumber reads each numeric field by keeping only its leading numeric part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Gravitation_Helper
{
    class Program
    {
        static void Main()
        {
            TcpListener Listener = new TcpListener(11239);
            Console.WriteLine("Waiting for connection ...");
            Listener.Start();
            // Only one client is served at a time: the listener is stopped once a client connects
            // and is restarted only when that client's stream reports end of input.
            TcpClient Incoming = Listener.AcceptTcpClient();
            Listener.Stop();
            Console.WriteLine("Got connection!");

            List<World> Worlds = new List<World>();

            byte[] Bytes = new byte[65536];
            // Text after the last CRLF stays here across reads until the rest of that command
            // arrives.
            string AssembledStream = "";
            int EOLIndex = 0;

            while(Incoming.Connected)
            {
                int bytesRead = 0;
                // Reads repeat while each one fills the whole 65536-byte array, so a larger burst
                // is gathered before any parsing.
                do
                {
                    bytesRead = Incoming.GetStream().Read(Bytes, 0, Bytes.Length);
                    // A zero-byte read means the peer closed. The code waits for a new client and
                    // keeps the body list and any unparsed text.
                    if(bytesRead == 0)
                    {
                        Console.WriteLine("Lost connection!");
                        Listener.Start();
                        Incoming = Listener.AcceptTcpClient();
                        Listener.Stop();
                        Console.WriteLine("Got connection!");
                    }
                    AssembledStream += Encoding.ASCII.GetString(Bytes, 0, bytesRead);
                }
                while(bytesRead == Bytes.Length);
                while((EOLIndex = AssembledStream.IndexOf("\r\n")) != -1)
                {
                    // Upper-casing makes command names case-insensitive and turns an exponent 'e'
                    // into 'E', which GetTSNumber accepts either way.
                    string WholeCommand = AssembledStream.Substring(0, EOLIndex).ToUpperInvariant();
                    AssembledStream = AssembledStream.Substring(EOLIndex + 2, AssembledStream.Length - (EOLIndex + 2));

                    // Splitting on single spaces means two spaces in a row give an empty field,
                    // which GetTSNumber reads as 0.
                    string[] Command = WholeCommand.Split(' ');

                    switch(Command[0])
                    {
                        case "CALC":
                            // CALC needs seven fields: the name, a tag echoed back untouched, x,
                            // y, z, a distance factor and a power factor. Any other count skips
                            // the command with no reply.
                            if(Command.Length != 7)
                                continue;
                            {
                                double X, Y, Z, Total_Distance, Total_Power;
                                    X = GetTSNumber(Command[2]);
                                    Y = GetTSNumber(Command[3]);
                                    Z = GetTSNumber(Command[4]);
                                    Total_Distance = GetTSNumber(Command[5]);
                                    Total_Power = GetTSNumber(Command[6]);
                                    double OutX = 0.0, OutY = 0.0, OutZ = 0.0;
                                World MaxImpact = null;
                                double MaxImpactValue = 0.0;
                                foreach(World i in Worlds)
                                {
                                    double Dist = GetDist(X, Y, Z, i.X, i.Y, i.Z);
                                    // Each body's pull is power times mass over squared distance.
                                    // For example, power 2, mass 50 and distance 10 give 2*50/100
                                    // = 1.
                                    double Accel = Total_Power * i.Mass / (Dist * Dist);
                                    // Strict greater-than keeps the earliest body on ties and
                                    // leaves MaxImpact null when no pull is positive, which is
                                    // reported as ID 0.
                                    if(Accel > MaxImpactValue)
                                    {
                                        MaxImpactValue = Accel;
                                        MaxImpact = i;
                                    }
                                    // The offset to the body, divided by its length, gives a unit
                                    // direction. The direction is scaled by the pull and the
                                    // distance factor: a body at (3,4,0) seen from the origin,
                                    // with pull 1 and factor 1, adds 0.6 to x and 0.8 to y.
                                    double TempX = (i.X - X), TempY = (i.Y - Y), TempZ = (i.Z - Z);
                                    double TempDist = GetDist(0.0, 0.0, 0.0, TempX, TempY, TempZ);
                                    OutX += (TempX / TempDist) * Accel * Total_Distance;
                                    OutY += (TempY / TempDist) * Accel * Total_Distance;
                                    OutZ += (TempZ / TempDist) * Accel * Total_Distance;

                                }
                                // Invariant culture keeps the decimal separator a dot whatever the
                                // machine's locale.
                                string ToOut = Command[0] + " " + Command[1] + " " + (MaxImpact == null ? "0" : MaxImpact.ObjectID.ToString(CultureInfo.InvariantCulture)) + " " + OutX.ToString(CultureInfo.InvariantCulture) + " " + OutY.ToString(CultureInfo.InvariantCulture) + " " + OutZ.ToString(CultureInfo.InvariantCulture) + "\r\n";
                                // The string length works as the byte count because ASCII encoding
                                // yields one byte per character.
                                Incoming.GetStream().Write(Encoding.ASCII.GetBytes(ToOut), 0, ToOut.Length);
                            }
                            break;
                        case "CLEAR":
                            Worlds.Clear();
                            break;
                        case "PARENT":
                            // PARENT takes the name, a tag, x, y and z, and replies with the
                            // nearest body's ID, or 0 when the list is empty.
                            if(Command.Length != 5)
                                continue;
                            {
                                double X, Y, Z;
                                X = GetTSNumber(Command[2]);
                                Y = GetTSNumber(Command[3]);
                                Z = GetTSNumber(Command[4]);
                                World ClosestBody = null;
                                // Starting at infinity lets the first body at a finite distance
                                // win. Later bodies must be strictly closer, so ties keep the
                                // earliest.
                                double ClosestDistValue = double.PositiveInfinity;
                                foreach(World i in Worlds)
                                {
                                    double Dist = GetDist(X, Y, Z, i.X, i.Y, i.Z);
                                    if(Dist < ClosestDistValue)
                                    {
                                        ClosestDistValue = Dist;
                                        ClosestBody = i;
                                    }
                                }
                                string ToOut = Command[0] + " " + Command[1] + " " + (ClosestBody == null ? "0" : ClosestBody.ObjectID.ToString(CultureInfo.InvariantCulture)) + "\r\n";
                                Incoming.GetStream().Write(Encoding.ASCII.GetBytes(ToOut), 0, ToOut.Length);

                            }
                            break;
                        case "WORLD":
                            // WORLD fields are ID, radius, mass, x, y, z and class. The ID and
                            // class are floored, so "3.7" becomes 3, and a repeated ID is added as
                            // another entry.
                            if(Command.Length != 8)
                                continue;
                            {
                                World ToAdd = new World();
                                ToAdd.ObjectID = (int)Math.Floor(GetTSNumber(Command[1]));
                                ToAdd.Radius = GetTSNumber(Command[2]);
                                ToAdd.Mass = GetTSNumber(Command[3]);
                                ToAdd.X = GetTSNumber(Command[4]);
                                ToAdd.Y = GetTSNumber(Command[5]);
                                ToAdd.Z = GetTSNumber(Command[6]);
                                ToAdd.WorldClass = (int)Math.Floor(GetTSNumber(Command[7]));
                                Worlds.Add(ToAdd);
                                string ToOut = String.Format(CultureInfo.InvariantCulture, "ACK {0}\r\n", ToAdd.ObjectID);
                                Incoming.GetStream().Write(Encoding.ASCII.GetBytes(ToOut), 0, ToOut.Length);
                            }
                            break;
                        default:
                            // Unknown commands and empty lines are dropped without a reply.
                            continue;
                    }
                }

                
            }
        }

        static double GetDist(double X0, double Y0, double Z0, double X1, double Y1, double Z1)
        {
            X0 = X0 - X1;
            Y0 = Y0 - Y1;
            Z0 = Z0 - Z1;
            return Math.Sqrt(X0 * X0 + Y0 * Y0 + Z0 * Z0);
        }

        /// <summary>
        /// Scans left to right and keeps the longest prefix shaped like a number, stopping at the
        /// first character that doesn't fit. So "12.5kg" gives 12.5, and a field with no leading
        /// digits gives 0.
        /// </summary>
        public static double GetTSNumber(string ToParse)
        {
            bool hasDecimal = false;
            bool hasScientific = false;
            StringBuilder retstr = new StringBuilder();
            // j is the position within the current mantissa or exponent, so a sign is accepted
            // only at the start of either one.
            for(int i = 0, j = 0; i < ToParse.Length; i++, j++)
            {
                char ch = ToParse[i];
                if(ch == '+' || ch == '-')
                {
                    if(j != 0)
                        break;
                }
                else if(ch == '.')
                {
                    if(hasDecimal)
                        break;
                    hasDecimal = true;
                }
                else if(ch == 'E' || ch == 'e')
                {
                    if(hasScientific)
                        break;

                    hasScientific = true;
                    // Marking the decimal as used stops a dot in the exponent, so "1E2.5" reads as
                    // 100.
                    hasDecimal = true;
                    // Setting j to -1 makes the loop increment bring it to 0, which allows a sign
                    // right after the marker, as in "1E-3".
                    j = -1;
                }
                else if("0123456789".IndexOf(ch) == -1)
                {
                    break;
                }
                retstr.Append(ch);
            }
            if(retstr.Length == 0)
                return 0.0;
            else
                return double.Parse(retstr.ToString(), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One body as sent by WORLD. CALC uses its mass and position, PARENT uses its position, and
    /// both report its ObjectID.
    /// </summary>
    class World
    {
        public int ObjectID;
        public double Radius;
        public double Mass;
        public double X;
        public double Y;
        public double Z;
        public int WorldClass;
        public World Parent;
    }
}
