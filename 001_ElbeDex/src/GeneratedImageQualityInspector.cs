using System.Drawing;

namespace ElbeDex;

public static class GeneratedImageQualityInspector
{
    /// <summary>Returns true for images that are effectively black.</summary>
    public static bool IsBlankOrNearBlack(byte[] imageBytes)=>IsBlankOrNearBlack(imageBytes,false);

    /// <summary>Same check, but skips a thin border of about one percent on each side.</summary>
    public static bool IsBlankOrNearBlackIgnoringBorder(byte[] imageBytes)=>IsBlankOrNearBlack(imageBytes,true);

    static bool IsBlankOrNearBlack(byte[] imageBytes,bool ignoreThinBorder)
    {
        if(imageBytes.Length==0)return true;
        try
        {
            using var stream=new MemoryStream(imageBytes);
            using var image=new Bitmap(stream);
            return IsBlankOrNearBlack(image,ignoreThinBorder);
        }
        catch
        {
            // Unreadable images are not reported as black.
            return false;
        }
    }

    static bool IsBlankOrNearBlack(Bitmap bitmap,bool ignoreThinBorder)
    {
        int width=Math.Max(1,bitmap.Width),height=Math.Max(1,bitmap.Height);
        // The border is one percent per side, at least one pixel, capped so some content always
        // remains; images under 8 pixels keep no border.
        int borderX=ignoreThinBorder&&width>=8?Math.Clamp(Math.Max(1,width/100),0,(width-1)/2):0;
        int borderY=ignoreThinBorder&&height>=8?Math.Clamp(Math.Max(1,height/100),0,(height-1)/2):0;
        int contentWidth=Math.Max(1,width-borderX*2),contentHeight=Math.Max(1,height-borderY*2);
        // Samples roughly a 72 by 72 grid regardless of image size.
        int stepX=Math.Max(1,contentWidth/72),stepY=Math.Max(1,contentHeight/72);
        int samples=0,visible=0,strong=0;
        double sum=0,sumSquared=0;
        for(int y=borderY;y<height-borderY;y+=stepY)
        for(int x=borderX;x<width-borderX;x+=stepX)
        {
            var pixel=bitmap.GetPixel(x,y);
            if(pixel.A<20)continue; // Transparent margins are not visual output.
            // Rec. 709 luma weights; 32 and 48 act as visibility thresholds on a 0 to 255 scale.
            double luminance=pixel.R*0.2126+pixel.G*0.7152+pixel.B*0.0722;
            sum+=luminance;
            sumSquared+=luminance*luminance;
            samples++;
            if(luminance>32)visible++;
            if(luminance>48)strong++;
        }
        if(samples==0)return true;
        double mean=sum/samples;
        // Clamped at zero because rounding can make the computed variance slightly negative.
        double variance=Math.Max(0,sumSquared/samples-mean*mean);
        double stdDev=Math.Sqrt(variance);
        double visibleRatio=(double)visible/samples,strongRatio=(double)strong/samples;
        // Near-black when mean luminance is low and few sampled pixels rise above the visibility thresholds.
        return (mean<6&&strongRatio<0.008)||(mean<12&&strongRatio<0.003&&visibleRatio<0.012)||(mean<18&&strongRatio<0.001&&stdDev<6);
    }

}
