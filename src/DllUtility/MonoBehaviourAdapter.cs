/*
 * Cross-binding adaptor that lets interpreted classes derive from MonoBehaviour by wrapping each
 * script object in an Adaptor component.
 */
using ILRuntime.Runtime.Enviorment;
using ILRuntime.Runtime.Intepreter;
using UnityEngine;

public class MonoBehaviourAdapter : CrossBindingAdaptor
{
    public override System.Type BaseCLRType =>
        typeof(MonoBehaviour);

    public override System.Type AdaptorType =>
        typeof(Adaptor);

    public override object CreateCLRInstance(AppDomain appdomain, ILTypeInstance instance) =>
        new Adaptor(appdomain, instance);

    public class Adaptor : MonoBehaviour, CrossBindingAdaptorType
    {
        private ILTypeInstance instance;
        private AppDomain appdomain;

        public Adaptor()
        {
        }

        public Adaptor(AppDomain appdomain, ILTypeInstance instance)
        {
            this.appdomain = appdomain;
            this.instance = instance;
        }

        /// <summary>
        /// Settable, unlike in HotFixClassBaseAdapter, so the wrapped object and the domain can be
        /// assigned after the component exists.
        /// </summary>
        public ILTypeInstance ILInstance
        {
            get { return instance; }
            set { instance = value; }
        }

        public AppDomain AppDomain
        {
            get { return appdomain; }
            set { appdomain = value; }
        }

        /// <summary>
        /// Awake, Start and Update have empty bodies, so none of them call into the wrapped script
        /// object.
        /// </summary>
        public void Awake()
        {
        }

        private void Start()
        {
        }

        private void Update()
        {
        }

        /// <summary>
        /// Returns an empty string instead of consulting the script's ToString.
        /// </summary>
        public override string ToString()
        {
            return "";
        }
    }
}
