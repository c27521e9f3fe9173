using HearingInstrumentManufacturer.HearingTest;
using Noah;
using NoahModule;
using System;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;
using Resources_Noah;

namespace ZalneLor
{
    #region enum for pure-tone data

    /// <summary>
    /// Type of (auxiliary) material of special audiometry.
    /// </summary>
    enum AuxiliaryMaterial
    {
        /// <summary>
        /// Unknown type.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Parameter of no auxiliary used.
        /// </summary>
        NoAuxiliaryParameter,
        /// <summary>
        /// Monosyllabic words (Dutch: eenlettergrepige woorden)
        /// </summary>
        MonoSyllabicWords,
        /// <summary>
        /// Multisyllabic words (Dutch: meerlettergrepige woorden)
        /// </summary>
        MultiSyllabicWords,
        /// <summary>
        /// Dichotic words (Dutch: dichotische woorden).
        /// </summary>
        DichoticWords,
        /// <summary>
        /// Freiburger numbers (Dutch: Freiburger getallen)
        /// </summary>
        Freiburger,
        /// <summary>
        /// Rhyme (Dutch: reimwoorden)
        /// </summary>
        Reim,
        /// <summary>
        /// Numerals (Dutch: getallenlijst)
        /// </summary>
        Numerals,
        /// <summary>
        /// Spondaic words (Dutch: Spondeïde woordenlijst)
        /// </summary>
        SpondaicWords,           // "spondeïden"
        /// <summary>
        /// Conversational speech (Dutch: conversatie)
        /// </summary>
        ConversationalSpeech,    // "conversatie"
        /// <summary>
        /// Phonetically-balanced words (Dutch: foneembalanswoorden)
        /// </summary>
        PhoneticallyBalanced,    // "fonemisch gebalanceerde woordenlijst"
        /// <summary>
        /// Sentences (Dutch: zinnen)
        /// </summary>
        SentenceMaterial,        // "zinnen"
        /// <summary>
        /// Body parts (Dutch: lichaamsdelen)
        /// </summary>
        BodyParts,               // "lichaamsdelen"
    }

    /// <summary>
    /// Tested ears.
    /// </summary>
    enum Ear
    {
        /// <summary>
        /// Left ear.
        /// </summary>
        Left = 0,
        /// <summary>
        /// Right ear.
        /// </summary>
        Right,
        /// <summary>
        /// Both ears.
        /// </summary>
        Binaural                //Bilateral
    }
    /// <summary>
    /// Response status in pure-tone audiometry.
    /// </summary>
    enum PointStatus
    {
        /// <summary>
        /// Original Noah value: not given.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// not masked
        /// </summary>
        Normal = 1,
        /// <summary>
        /// (Dutch: altijdreactie)
        /// </summary>
        AlwaysResponse = 2,     //Original Noah value: (Dutch: altijdreactie) 
        /// <summary>
        /// (Dutch: geen reactie)
        /// </summary>
        NoResponse = 3,         //Dash with small arrow pointing downwards at right end should be used in graphs.
        /// <summary>
        /// (Dutch: niet meetbaar)
        /// </summary>
        NotMeasurable = 4,      //Dash with vertical line at right end should be used in graphs. 
        /// <summary>
        /// (Dutch: niet getest)
        /// </summary>
        DidNotTest = 5,         //Horizontal line with clearance
        /// <summary>
        /// (Dutch: Niet gelukt)
        /// </summary>
        CouldNotTest = 6        //Original Noah value: (Dutch: Niet gelukt)
    }

    /// <summary>
    /// Heard signal in pure-tone audiometry.
    /// </summary>
    enum Signal
    {
        /// <summary>
        /// Unknown signal
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// (Dutch: geen signaal aangeboden)
        /// </summary>
        NoSignalApplied = 1,
        /// <summary>
        /// (Dutch: zuivere toon)
        /// </summary>
        PureTone = 2,
        /// <summary>
        /// (Dutch: modulerende frequentie)
        /// </summary>
        Warble = 3,
        /// <summary>
        /// (Dutch: smalbandige ruis)
        /// </summary>
        NarrowBandNoise = 4,
        /// <summary>
        /// (Dutch: MBS-ruis)
        /// </summary>
        SpeechNoise = 5,
        /// <summary>
        /// (Dutch: witte ruis)
        /// </summary>
        WhiteNoise = 6,
        /// <summary>
        /// (Dutch: roze ruis)
        /// </summary>
        PinkNoise = 7,
        /// <summary>
        /// Auxiliary signal (Dutch: externe geluidsbron)
        /// </summary>
        AuxiliarySignal = 8,
        /// <summary>
        /// Microphone.
        /// </summary>
        Microphone = 9
    }

    /// <summary>
    /// Presented signal output in pure-tone audiometry
    /// </summary>
    enum SignalOutput
    {
        /// <summary>
        /// Unknown signal output type.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// (Dutch: geen testgeluid aangeboden)
        /// </summary>
        NoSignalOutput = 1,
        /// <summary>
        /// (Dutch: luchtgeleiding, links)
        /// </summary>
        AirConductorLeft = 2,
        /// <summary>
        /// (Dutch: luchtgeleiding, rechts)
        /// </summary>
        AirConductorRight = 3,
        /// <summary>
        /// (Dutch: luchtgeleiding, beide oren)
        /// </summary>
        AirConductorBinaural = 4,
        /// <summary>
        /// (Dutch: beengeleiding, links)
        /// </summary>
        BoneConductorLeft = 5,
        /// <summary>
        /// (Dutch: beengeleiding, rechts)
        /// </summary>
        BoneConductorRight = 6,
        /// <summary>
        /// (Dutch: beengeleiding, beide oren)
        /// </summary>
        BoneConductorBinaural = 7,
        /// <summary>
        /// (Dutch: vrijeveldtest, links)
        /// </summary>
        FreeFieldLeft = 8,
        /// <summary>
        /// (Dutch: vrijeveldtest, rechts)
        /// </summary>
        FreeFieldRight = 9,
        /// <summary>
        /// (Dutch: vrijeveldtest, beide oren)
        /// </summary>
        FreeFieldBinaural = 10,
        /// <summary>
        /// (Dutch: inserttest, links)
        /// </summary>
        InsertPhoneLeft = 11,
        /// <summary>
        /// (Dutch: inserttest, rechts)
        /// </summary>
        InsertPhoneRight = 12,
        /// <summary>
        /// (Dutch: inserttest, beide oren)
        /// </summary>
        InsertPhoneBinaural = 13,
    }
#endregion
    /// <summary>
    /// Type of audiometric data. If the type is unknown, "Unknown" will be used.
    /// </summary>
    enum TestKind
    {
        /// <summary>
        /// Unknown dataset type (from e.g., from Noah 3 or 4). 
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Pure-tone audiometry.
        /// </summary>
        PureTone = 1,
        /// <summary>
        /// Tympanometry.
        /// </summary>
        Tympanometry = 2,
        /// <summary>
        /// Speech audiometry, e.g., "words in quiet", or "SinS" etc.
        /// </summary>
        Speech = 3,
        /// <summary>
        /// Real ear measurements.
        /// </summary>
        RealEar = 4,
    } // end of TestKind.
}
