// SKELETON
using Rosub.Stubs.Services;
var url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5190";
var data = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? "sample";
ServicesApp.Create(data, url).Run();
