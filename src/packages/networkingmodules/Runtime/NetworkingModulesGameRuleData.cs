/*
 * Records a deadline: it stays DateTime.MaxValue until Decide stores a time and sets IsDecided.
 */
using System;
using MLAPI;
using UnityEngine;

public class NetworkingDeadlineTime
{
    DateTime deadlineTime = DateTime.MaxValue;
    bool isDecided = false;
    public bool IsDecided { get { return isDecided; } }
    public DateTime DeadlineTime { get { return deadlineTime; } }
    /// <summary>
    /// Calling Decide again overwrites the earlier deadline and logs it again.
    /// </summary>
    public void Decide( DateTime dt )
    {
        this.deadlineTime = dt;
        this.isDecided = true;
        Debug.Log( $"{this.GetType().ToString()} {deadlineTime}" );
    }
}
