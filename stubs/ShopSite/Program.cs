// Stand-in for the shop's site: starts it at the address given with --urls.
var url = args.SkipWhile(x => x != "--urls").Skip(1).FirstOrDefault() ?? "http://127.0.0.1:5080";
ShopSite.ShopSiteApp.Build(url).Run();
