/*
 *  magicAnimeホストの代役(stand-in)：ホストの役目だけを行う
 *  プラグインのアセンブリを読み込み、Schedulerの派生クラスをリフレクションで生成して1コマンドを実行する
 */
namespace magicAnime
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;

    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("magicAnime.exe <プラグインdll> stations|make|exist|cancel|info|page [引数]");
                return 1;
            }
            try
            {
                Type type = Assembly.LoadFrom(args[0]).GetTypes().First(t => t.IsSubclassOf(typeof(Scheduler)) && !t.IsAbstract);
                Scheduler scheduler = (Scheduler)Activator.CreateInstance(type);
                switch (args[1])
                {
                    case "stations":
                        scheduler.GetStations().ForEach(Console.WriteLine);
                        break;
                    case "make":
                        Scheduler.Profile profile = (Scheduler.Profile)Activator.CreateInstance(scheduler.ProfileType);
                        scheduler.MakeReservation(args[2], args[3], args[4], DateTime.ParseExact(args[5], "yyyy/MM/dd HH:mm:ss", null), int.Parse(args[6]), "", 0, profile);
                        break;
                    case "exist":
                        Console.WriteLine(scheduler.ExistReservation(args[2], args[3]));
                        break;
                    case "cancel":
                        scheduler.CancelReservation(args[2], args[3]);
                        break;
                    case "info":
                        Console.WriteLine("Name: " + scheduler.Name);
                        Console.WriteLine("Ability: " + scheduler.Ability);
                        Console.WriteLine("Folder: " + scheduler.Folder);
                        Console.WriteLine("Extension: " + scheduler.Extension);
                        Console.WriteLine("SubDirectory: " + scheduler.SubDirectory);
                        break;
                    case "page":
                        Application.Run((Form)Activator.CreateInstance(scheduler.ProfilePageType));
                        break;
                    default:
                        throw new Exception("不明なコマンドです : " + args[1]);
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetBaseException().Message);
                return 1;
            }
        }
    }
}
