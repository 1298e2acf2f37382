/*
 *  magicAnimeホストの代役(stand-in)：ホストがプラグインに渡す予約スケジューラの基底クラス
 *  (RecCliSchedulerがオーバーライド・使用するメンバのみ)
 */
namespace magicAnime
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public abstract class Scheduler
    {
        [Flags]
        public enum AbilityFlag
        {
            Make = 1,
            Cancel = 2
        }

        public abstract class Profile
        {
            public abstract void Export(XmlWriter xw);

            public abstract void Import(XmlReader xr);
        }

        public abstract string Name { get; }

        public abstract string Folder { get; }

        public abstract string Extension { get; }

        public abstract bool SubDirectory { get; }

        public abstract AbilityFlag Ability { get; }

        public abstract Type ProfileType { get; }

        public abstract Type ProfilePageType { get; }

        public abstract List<string> GetStations();

        public abstract void MakeReservation(string title, string uniqueID, string tvStation, DateTime startDateTime, int minute, string descript, uint groupCode, Profile param);

        public abstract void CancelReservation(string title, string uniqueID);

        public abstract void ChangeReservation(string title, string uniqueID, DateTime newReservationDateTime, uint groupCode, Profile param);

        public abstract bool ExistReservation(string title, string uniqueID);

        public abstract void Flush();
    }
}
