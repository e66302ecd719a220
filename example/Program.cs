// The host's part: builds the scene with Boot and runs the frame loop on standard input.
// Arguments: the server's api address and the player's number.
using System;
using UnityEngine;

string api = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
int player = args.Length > 1 ? int.Parse(args[1]) : 1;
Boot.Scene(api, player);
Player.Run(Console.In, Console.Out);
