// Configures the filter from the library's settings, then checks each md5 given on the command line.
using System;
using WeldeVel.BloomFilterWrapper;

var ofr = new NativeOFR();
// Run this first, because every check below depends on this configuration.
ofr.GetOFReputationSettings();
foreach (string md5 in args)
    Console.WriteLine("{0}: {1}", md5, ofr.CheckIfFileExistInBloomFlter(md5));
