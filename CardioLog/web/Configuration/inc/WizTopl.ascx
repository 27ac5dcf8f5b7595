<%@ Control Language="C#" AutoEventWireup="true" Inherits="Configuration_inc_WizTopl" %>
<div class="wizTop" style="font-weight:bold;padding-bottom:8px">
	CardioLog Lite Configuration Wizard:
	<a href="Step1.aspx?done=true">1 Welcome</a> &gt;
	<a href="Step2.aspx">2 Tracking Agent</a> &gt;
	<a href="Step3.aspx">3 Portal Tree</a> &gt;
	<a href="Step4.aspx?done=true">4 Portal Tree Updates</a> &gt;
	5 Usage Data Processing
</div>
