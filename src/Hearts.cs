/*
 * Mood subtype that adds only a private state field, which starts at -1.
 */
using BelviRen;
using UnityEngine;

public class Hearts : Mood
{
    private int state = -1;
}
