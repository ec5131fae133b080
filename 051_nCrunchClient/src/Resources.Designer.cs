namespace nCrunch.Client {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("nCrunch.Client.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to class TestResults
        ///{
        ///	Summary : {
        ///		Covered : &quot;{{SummaryData.Covered}}&quot;,
        ///		Passed : &quot;{{SummaryData.Passed}}&quot;,
        ///		Failed : &quot;{{SummaryData.Failed}}&quot;
        ///	},
        ///	Results : {
        ///		{{#SummaryData.Tests}}
        ///		Name : &quot;{{Data.Name}}&quot;,
        ///		{{type}} : &quot;{{color}}&quot;,
        ///		{{/SummaryData.Tests}}
        ///	},
        ///	{{#SummaryData.Tests}}
        ///	TestName : {
        ///		Name : &quot;{{Data.Name}}&quot;,
        ///		Result : &quot;{{type}}&quot;,
        ///		Output : &quot;{{renderedOutput}}&quot;,
        ///		{{#Data.Failures}}
        ///		Failures : [
        ///			{
        ///				ErrorMessage : &quot;{{ErrorMessa [cont...
        /// </summary>
        internal static string AllResultsTemplate {
            get {
                return ResourceManager.GetString("AllResultsTemplate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap bg_grey {
            get {
                object obj = ResourceManager.GetObject("bg_grey", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap box {
            get {
                object obj = ResourceManager.GetObject("box", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap cog {
            get {
                object obj = ResourceManager.GetObject("cog", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap document {
            get {
                object obj = ResourceManager.GetObject("document", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to section{fill:none}section.modPath{stroke:black;stroke-width:1;marker-end:url(#arrow)}section text{white-space:pre-wrap;font-family:Helvetica,Arial,sans-serif;font-size:12px}div.tab .content{display:none}div.showMethod .content{display:block}div{cursor:pointer}svg{cursor:move}.box{stroke-width:2;stroke:#000}.box.ignored{fill:#ccc}.box.failed{fill:#ff6e6e}.box.failedbutcovered{fill:#db1c1c}.box.failedbutcovered.ignored{fill:#900}.box.passed{fill:#c6ffc5}.box.passedsecond{fill:#adc173
        ///}.box.passedthird{fill:#95a261}.box.covered{stroke:#000}.box.notcovered{stroke:red}.thickBorder{stroke-width:6}#legend{position:fixed;left:0;top:0;width:250px;height:200px;background-color:#eee;z-index:1000}
        ///
        ///.LRABoxtitle {
        ///	color: black;
        ///	font-weight: bold;
        ///}
        ///
        ///.LRABoxtitle.primary{color:black}.LRABoxtitle.ignored{color:#808080}.LRABoxtitle.notcovered{color:red}.LRABoxtitle.secondary{color:#00f}
        ///
        ///.LRABoxcontent.exception {
        ///	color: #f00;
        ///}
        ///.LRABoxcontent.failure {
        ///	color: #f00;
        ///}
        ///.LRABoxcontent.nunitExpectations {
        ///	color: #735;
        ///}
        ///.LRABoxcontent.nunitExpectation {
        ///	color: #000;
        ///}
        ///.LRABoxc [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string feather_min {
            get {
                return ResourceManager.GetString("feather_min", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap folder {
            get {
                object obj = ResourceManager.GetObject("folder", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to undefined
        ///$(function(){var matched,browser;jQuery.uaMatch=function(e){e=e.toLowerCase();var t=/(chrome)[ \/]([\w.]+)/.exec(e)||/(webkit)[ \/]([\w.]+)/.exec(e)||/(opera)(?:.*version|)[ \/]([\w.]+)/.exec(e)||/(msie) ([\w.]+)/.exec(e)||e.indexOf(&quot;compatible&quot;)&lt;0&&/(mozilla)(?:.*? rv:([\w.]+)|)/.exec(e)||[];return{browser:t[1]||&quot;&quot;,version:t[2]||&quot;0&quot;}};matched=jQuery.uaMatch(navigator.userAgent);browser={};if(matched.browser){browser[matched.browser]=true;browser.version=matched.version}if(browser.chrome){browser.webkit=true}else if(browser.webkit){browser.safari=true}jQuery.browser=browser})
        ///;/*!
        /// * jQuery JavaScript Library v [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string jquery_1_11_1_min {
            get {
                return ResourceManager.GetString("jquery_1_11_1_min", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap minus {
            get {
                object obj = ResourceManager.GetObject("minus", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap N_logo {
            get {
                object obj = ResourceManager.GetObject("N_logo", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap plus {
            get {
                object obj = ResourceManager.GetObject("plus", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to section{fill:none}section.modPath{stroke:black;stroke-width:1;marker-end:url(#arrow)}section text{white-space:pre-wrap;font-family:Helvetica,Arial,sans-serif;font-size:12px}div.tab .content{display:none}div.showMethod .content{display:block}div{cursor:pointer}svg{cursor:move}.box{stroke-width:2;stroke:#000}.box.ignored{fill:#ccc}.box.failed{fill:#ff6e6e}.box.failedbutcovered{fill:#db1c1c}.box.failedbutcovered.ignored{fill:#900}.box.passed{fill:#c6ffc5}.box.passedsecond{fill:#adc173
        ///}.box.passedthird{fill:#95a261}.box.covered{stroke:#000}.box.notcovered{stroke:red}
        ///
        ///.LRABoxtitle {
        ///	color: black;
        ///	font-weight: bold;
        ///}
        ///
        ///.LRABoxtitle.primary{color:black}.LRABoxtitle.ignored{color:#808080}.LRABoxtitle.notcovered{color:red}.LRABoxtitle.secondary{color:#00f}
        ///.LRABoxcontent.exception {
        ///	color: #f00;
        ///}
        ///.LRABoxcontent.failure {
        ///	color: #f00;
        ///}
        ///.LRABoxcontent.nunitExpectations {
        ///	color: #735;
        ///}
        ///.LRABoxcontent.nunitExpectation {
        ///	color: #000;
        ///}
        ///.LRABoxcontent.nunitExpectationMessage {
        ///	color: #300;
        ///}
        ///.LRABoxcontent.nunitExp [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string ReportCss {
            get {
                return ResourceManager.GetString("ReportCss", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to $(function(){function a(a){var b;a.preventDefault();b=$(a.target);b.closest(&quot;.tab&quot;).addClass(&quot;showMethod&quot;)}function b(a){var b;b=$(a.target);b.closest(&quot;.tab&quot;).removeClass(&quot;showMethod&quot;)}$(&quot;#testResults_classSummary_methodTemplate&quot;).on(&quot;collapsed.bs.collapse&quot;,function(a){var c,d;c=$(a.target);d=$(&quot;#&quot;+c.attr(&quot;aria-labelledby&quot;));b(d)});$(&quot;#testResults_classSummary_methodTemplate&quot;).on(&quot;expanded.bs.collapse&quot;,function(b){var c,d;c=$(b.target);d=$(&quot;#&quot;+c.attr(&quot;aria-labelledby&quot;));a(d)});$(document).ready(function(){return $(&quot;.tab headin [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string ReportJs {
            get {
                return ResourceManager.GetString("ReportJs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to div#context.switch
        ///{
        ///	svg.view
        ///	{
        ///		display: none;
        ///		width: 0;
        ///		height: 0;
        ///	}
        ///	div.switch
        ///	{
        ///		cursor: pointer;
        ///		padding:5px;
        ///		background-color:#fff;
        ///		border-radius:5px;
        ///		border:2px solid #000;
        ///		text-align:center;
        ///	}
        ///	div.switch:hover
        ///	{
        ///		font-weight: bold;
        ///		background-color: #ddd;
        ///		border: 2px solid #333;
        ///	}
        ///	svg.view.focus
        ///	{
        ///		display: block;
        ///		width: 100%;
        ///		height: 100%;
        ///	}
        ///	div.switch.focus
        ///	{
        ///		background-color: #ccc;
        ///		border: 1px solid #333;
        ///	}
        ///	input
        ///	{
        ///		display: none;
        ///	}
        ///div#context.switch label
        ///{ [rest of string was truncated]&quot;;.
        /// </summary>
        internal static string timelinetemplate {
            get {
                return ResourceManager.GetString("timelinetemplate", resourceCulture);
            }
        }
    }
}
