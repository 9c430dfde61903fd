// Stand-in for api.subs.ro, api.opensubtitles.com and the license server, as one local process:
//   dotnet run --project stubs/Services -- --urls http://127.0.0.1:5190 --data "$PWD/stubs/Services/sample"
using Rosub.Stubs.Services;

var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5190";
var data = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? "sample";
if (!Directory.Exists(data))
{
    Console.Error.WriteLine($"Data folder not found: {data} (use --data FOLDER)");
    return 1;
}

ServicesApp.Create(data, url).Run();
return 0;
