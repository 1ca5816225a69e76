/*
 * Groups fixed Int64 ids and display names for a set of forms: each nested class holds a form id
 * and name plus a nested Section class with the ids of that form's sections. Every member is
 * static, so the public constructors make objects with no state, and values are read through class
 * names, as in formDef.JobCompletion.Section.photos. Form ids lie from 100 to 900, and every
 * section id falls in the same hundred as its form's id.
 */
using System;

public class formDef
{
    public formDef() { }
    public class StartTravel
    {
        public StartTravel() { }
        /// <summary>
        /// Public static and not readonly, so any code can reassign it, and every later reader sees
        /// the change.
        /// </summary>
        public static Int64 id = 100;
        public static String name = "StartTravel";

        public class Section
        {
            public Section() { }
            /// <summary>
            /// Same value as StartTravelNT.id, so the number 101 alone does not say whether a form
            /// or a section is meant.
            /// </summary>
            public static Int64 starttravel = 101;
        }

    }
    public class Travelling
    {
        public Travelling() { }
        public static Int64 id = 200;
        public static String name = "Travelling";

        public class Section
        {
            public Section() { }
            /// <summary>
            /// Travelling sections step by 10 from 210; the NT variant adds one to each, giving
            /// 211, 221 and 231.
            /// </summary>
            public static Int64 travelling = 210;
            public static Int64 JOB_DETAILS = 220;
            public static Int64 JOB_MAP = 230;
        }

    }
    public class Arrived
    {
        public Arrived() { }
        public static Int64 id = 300;
        public static String name = "Confirm Arrival";

        public class Section
        {
            public Section() { }
            /// <summary>
            /// Equal to Arrived.id; StartWork, ArrivedNT and StartWorkNT repeat this, so form and
            /// section share one number.
            /// </summary>
            public static Int64 arrived = 300;
        }

    }
    public class StartWork
    {
        public StartWork() { }
        public static Int64 id = 400;
        public static String name = "Start Work";

        public class Section
        {
            public Section() { }
            public static Int64 startWork = 400;
            /// <summary>
            /// Set to 405 here and 406 in StartWorkNT, again one apart.
            /// </summary>
            public static Int64 jobDetails = 405;
        }

    }
    public class StartTravelNT
    {
        public StartTravelNT() { }
        /// <summary>
        /// Each NT variant up to StartWorkNT takes its base form's id plus one, from 100 to 101
        /// through 400 to 401; JobCompletionNT instead uses 600.
        /// </summary>
        public static Int64 id = 101;
        public static String name = "StartTravel NT";

        public class Section
        {
            public Section() { }
            public static Int64 starttravel = 102;
        }

    }
    public class TravellingNT
    {
        public TravellingNT() { }
        public static Int64 id = 201;
        public static String name = "Travelling NT";

        public class Section
        {
            public Section() { }
            public static Int64 travelling = 211;
            public static Int64 JOB_DETAILS = 221;
            public static Int64 JOB_MAP = 231;
        }

    }
    public class ArrivedNT
    {
        public ArrivedNT() { }
        public static Int64 id = 301;
        public static String name = "Confirm Arrival NT";

        public class Section
        {
            public Section() { }
            public static Int64 arrived = 301;
        }

    }
    public class StartWorkNT
    {
        public StartWorkNT() { }
        public static Int64 id = 401;
        public static String name = "Start Work NT";

        public class Section
        {
            public Section() { }
            public static Int64 startWork = 401;
            public static Int64 jobDetails = 406;
        }

    }
    public class JobCompletion
    {
        public JobCompletion() { }
        public static Int64 id = 500;
        public static String name = "Job Completion";

        public class Section
        {
            public Section() { }
            /// <summary>
            /// Sections step by 5 from 505 to 540, eight in all; JobCompletionNT keeps the same
            /// offsets from 600, so photos is 520 here and 620 there.
            /// </summary>
            public static Int64 arrivalQuestions = 505;
            public static Int64 equipment = 510;
            public static Int64 partsUsed = 515;
            public static Int64 photos = 520;
            public static Int64 notes = 525;
            public static Int64 completionQuestions = 530;
            public static Int64 finishTime = 535;
            public static Int64 signoff = 540;
        }
    }
    public class JobCompletionNT
    {
        public JobCompletionNT() { }
        public static Int64 id = 600;
        public static String name = "Job Completion NT";

        public class Section
        {
            public Section() { }
            public static Int64 arrivalQuestions = 605;
            public static Int64 equipment = 610;
            public static Int64 partsUsed = 615;
            public static Int64 photos = 620;
            public static Int64 notes = 625;
            public static Int64 completionQuestions = 630;
            public static Int64 finishTime = 635;
            public static Int64 signoff = 640;
        }
    }
    public class JobHistory
    {
        public JobHistory() { }
        public static Int64 id = 700;
        public static String name = "Job History";
        public class Section
        {
            public Section() { }
            /// <summary>
            /// Summary sections step by 10 from 710.
            /// </summary>
            public static Int64 summary1 = 710;
            public static Int64 summary2 = 720;
        }

    }
    public class UnsignedSignOff
    {
        public UnsignedSignOff() { }
        public static Int64 id = 800;
        public static String name = "Sign Off";

        public class Section
        {
            public Section() { }
            /// <summary>
            /// Signature sections are 805 and 810, five apart within form 800.
            /// </summary>
            public static Int64 engineerSignature = 805;
            public static Int64 customerSignature = 810;
        }

    }
    public class AssetForm
    {
        public AssetForm() { }
        public static Int64 id = 900;
        public static String name = "Asset Details";
        public class Section
        {
            public Section() { }
            /// <summary>
            /// Asset sections run 905, 910 and 915 under form 900.
            /// </summary>
            public static Int64 assetDetails = 905;
            public static Int64 assetChecks = 910;
            public static Int64 assetPhotos = 915;
        }
    }
}
