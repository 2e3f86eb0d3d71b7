// Stand-in for the Eltador client (a renderer): says that it started and from which folder, then exits.
using System;

namespace EltadorClient
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("EltadorClient started in " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
