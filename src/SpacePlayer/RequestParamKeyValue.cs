/*
 * Key/value pair for request bodies; pairs with an empty part are skipped.
 */
using System;
using UnityEngine;

namespace SpacePlayer
{
    [Serializable]
    public class RequestParamKeyValue
    {
        [SerializeField] public string key;
        [SerializeField] public string value;
    }
}
