/*
 * Runs the add-on on the stand-in: pets as the host, then as a client. A "> " line says who pets
 * what; the HUD lines after it are what everyone sees.
 */
using UnityEngine;

namespace GetondabarMod
{
    internal static class Program
    {
        static void Main()
        {
            Host.Start();
            var fluffy = Host.Pet("Wolf", "Fluffy", 5);
            var rex = Host.Pet("Wolf", "Rex", 6);
            var boar = Host.Pet("Boar", "", 8);
            Host.HostsTurn();
            Step("The host pets Fluffy, a commandable wolf", fluffy);
            Step("The host pets Rex, a wolf with no rule", rex);
            Host.Connect(Host.Server);
            Step("The client pets a tamed boar in range", boar);
            Step("The client pets Rex", rex);
            Console.WriteLine("> The client pets Fluffy five times in one frame, then 2 s of frames run");
            for (var i = 0; i < 5; i++)
                Host.Pets(fluffy);
            for (var i = 0; i < 21; i++)
                Time.Frame(0.1f);
        }

        static void Step(string text, Tameable pet)
        {
            Console.WriteLine("> " + text);
            Host.Pets(pet);
            Time.Frame(1f);
        }
    }
}
