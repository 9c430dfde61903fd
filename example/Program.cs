// Starts the example host: --urls http://127.0.0.1:PORT --data FOLDER --library FILE [--culture ro|en-US]
string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;

Rosub.Example.ExampleHost
    .Create(Arg("--data", "example-data"), Arg("--library", "library.json"), Arg("--urls", "http://127.0.0.1:8096"), Arg("--culture", "ro"))
    .Run();
