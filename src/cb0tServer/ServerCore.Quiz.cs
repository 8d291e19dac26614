/*
 * Runs a chat quiz from a text file of question|answer lines. QuizOnTimer asks the question at
 * QuizPosition, gives hints and reveals the answer, and QuizOnText checks the text users send
 * against that answer. Both share QuizOn, QuizState, QuizTick, QuizPosition and QuizAnswerCount.
 * Whichever one ends a question sets state 0, restarts QuizTick and advances QuizPosition, so the
 * next question comes five seconds later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Ares.CommonObjects;
using Ares.PacketHandlers;
using Ares.ServerComponents;

namespace cb0tServer
{
    public partial class ServerCore
    {
        // QuizState 0: a question follows 5 seconds after QuizTick; 1: the question at QuizPosition is
        // open since QuizTick, with a hint every 15 seconds (QuizAnswerCount hints so far) and the answer at 60
        private void QuizOnTimer()
        {
            if (!QuizOn)
                return;

            // Because #quiz start sets QuizTick to 0, elapsed is large at first and the first
            // question goes out on the next tick.
            int elapsed = time_now - QuizTick;

            if (QuizState == 0)
            {
                if (elapsed < 5)
                    return;

                string[] question = QuizQuestion();
                if (question == null)
                {
                    QuizOn = false;
                    return;
                }

                QuizState = 1;
                QuizTick = time_now;
                QuizAnswerCount = 0;
                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000312quiz: " + question[0]));
            }
            else if (elapsed >= 60)
            {
                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314quiz: time is up, the answer was " + QuizQuestion()[1]));
                QuizState = 0;
                QuizTick = time_now;
                QuizPosition++;
            }
            else if (elapsed >= (QuizAnswerCount + 1) * 15)
            {
                string answer = QuizQuestion()[1];
                // Hint n shows the first n characters but never the last one. For "paris", the
                // hints at 15, 30 and 45 seconds are p____, pa___ and par__. Spaces stay, and
                // every other hidden character becomes an underscore.
                int shown = Math.Min(++QuizAnswerCount, answer.Length - 1);
                UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000314quiz hint: " +
                    answer.Substring(0, shown) + Regex.Replace(answer.Substring(shown), @"\S", "_")));
            }
        }

        // the first right answer to the open question wins it
        private void QuizOnText(UserObject userobj, string text)
        {
            if (!QuizOn || QuizState != 1)
                return;

            string answer = QuizQuestion()[1];

            // The answer must match exactly once colors are stripped and the text is trimmed, with
            // case ignored.
            if (!Helpers.StripColors(text).Trim().Equals(answer, StringComparison.OrdinalIgnoreCase))
                return;

            UserPool.Broadcast(ServerOutboundPackets.AnnoucePacket("\x000303quiz: " + userobj.name + " got it right, the answer was " + answer));
            QuizState = 0;
            QuizTick = time_now;
            QuizPosition++;
        }

        // question and answer at QuizPosition in data/quiz.txt ("question|answer" a line), null when there are none
        private string[] QuizQuestion()
        {
            try
            {
                // The file is read again on each call, and lines without | are skipped.
                // QuizPosition wraps modulo the count, so the quiz loops through the file.
                string[] lines = Array.FindAll(File.ReadAllLines(Helpers.DataFile("quiz.txt")), x => x.Contains("|"));
                return lines.Length == 0 ? null : lines[QuizPosition % lines.Length].Split('|');
            }
            catch { return null; }
        }
    }
}
