// Start: dotnet run --project example, then type commands (see README).
using Example;

Game.Boot();
if (Game.QA) { Game.RunQA(3600f); return; }
Game.StartRun();
Game.Status();
string line;
while ((line = System.Console.ReadLine()) != null && Game.Do(line)) { }
