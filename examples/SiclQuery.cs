#:project ../src/SiclLib/SiclLib.csproj
// Sends one command to the instrument at an address through SiclWrapper and prints its reply.
// Usage: dotnet run examples/SiclQuery.cs -- ADDRESS COMMAND
using SiclLib;

using (var io = new SiclWrapper(args[0]))
{
    io.Write(args[1]);
    Console.WriteLine(io.ReadString());
}
