/*
 * Holds one catalog title: its descriptive fields, the devices it targets, and dictionaries keyed
 * by device for build ids, installed sizes and paths, and known package hashes. A display label is
 * derived from the targets.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Net.Http;
using System.Xml.Linq;

namespace RenvoNor;

internal sealed class TitleDefinition
{
    public string Id, Title, Category, Description, SourceKind, OutputName;
    public string BackendId, BackendRoot, Profile;
    public bool SourceOptional, AcceptsSourceFolder, RequiresDesktop;
    public string AdventureEdition = "";
    public string[] Targets = Array.Empty<string>();
    public string[] Extensions = Array.Empty<string>();
    public Dictionary<string,string> BuildIds = new();
    public Dictionary<string,long> InstalledBytes = new();
    public Dictionary<string,string[]> InstalledPaths = new();
    public Dictionary<string,string> KnownPackageHashes = new();
    internal static readonly string[] CategoryOrder = { "HamsterOS Applications", "Virtual Machines", "Games", "Sierra Games", "Lucas Arts Games", "Arcade Games" };
    /// <summary>
    /// A device that is not in the dictionary gives an empty build id instead of throwing.
    /// </summary>
    public string BuildFor(string device)=>BuildIds.TryGetValue(device,out string build)?build:"";
    public bool Supports(string device)=>Array.IndexOf(Targets,device)>=0;
    /// <summary>
    /// The first matching device in this order wins, so targets {"a8pico","a8duo"} give A8PicoCart.
    /// Otherwise, Teensy without KFF2 gives the Teensy-only label, and every remaining case gives
    /// Teensy + KFF2.
    /// </summary>
    public string DeviceLabel => Supports("a5200pico")?"A5200Pico"
        : Supports("picoleco")?"PiCOLECO"
        : Supports("rad")?"RAD"
        : Supports("ti99")?"TI-99/4A + PicoPEB"
        : Supports("teensy128")?"Teensy ROM + C128"
        : Supports("a8pico")?"A8PicoCart"
        : Supports("a8duo")?"A8PicoDuo"
        : Supports("teensy") && !Supports("kff2")?"Only works on Teensy":"Teensy + KFF2";
    public override string ToString()=>Title;
}
