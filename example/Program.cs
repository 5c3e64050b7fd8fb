// Start: dotnet run --project example [-- select <skin> <jp|en>], then type commands (see README).
using Example;

Game.Boot();
if (Game.QA) { Game.RunQA(3600f); return; }
Game.StartRun(args.Length > 0 && args[0] == "select" ? string.Join(" ", args) : null);
Game.Status();
string line;
while ((line = System.Console.ReadLine()) != null && Game.Do(line)) { }
